/*
 * Parses an Adobe Type 1 font program, given as raw or PFB-wrapped bytes, and turns its glyph
 * charstrings into path outlines. The constructor splits the clear-text part from the
 * eexec-encrypted part, reads the FontMatrix and Encoding from the clear text, then decrypts the
 * private part to collect Subrs and CharStrings. GetOutline later runs a charstring on a per-call
 * State, whose operand stack, current point and flex buffer are shared with every subroutine it
 * calls.
 */
using System.Text;
using System.Globalization;
using CydeVan.Graphics;

namespace CydeVan.Fonts.Programs;

internal sealed class Type1Font
{
    /// <summary>
    /// Each glyph name maps to its charstring bytes after the charstring layer of decryption.
    /// </summary>
    private readonly Dictionary<string,byte[]> _charStrings=new(StringComparer.Ordinal);
    private readonly List<byte[]> _subrs=new();
    private readonly string?[] _encoding=new string?[256];
    /// <summary>
    /// Count of leading random bytes in each charstring; -1 means charstrings are stored
    /// unencrypted.
    /// </summary>
    private int _lenIV=4;

    /// <summary>
    /// The default scales 1000 glyph units to one unit of text space.
    /// </summary>
    public Matrix FontMatrix { get; private set; } = new(.001,0,0,.001,0,0);

    public Type1Font(byte[] data,int clearLength)
    {
        // A PFB file starts with the segment marker 0x80 followed by type 1.
        if(data.Length>=2&&data[0]==0x80&&data[1]==1) data=FromPfb(data,ref clearLength);
        // A missing or out-of-range length falls back to the position just after the "eexec"
        // keyword and its whitespace.
        if(clearLength<=0||clearLength>data.Length)clearLength=FindEexec(data);
        string clear=Encoding.Latin1.GetString(data,0,Math.Min(clearLength,data.Length));
        ReadClearText(clear);
        byte[] encrypted=data.AsSpan(Math.Min(clearLength,data.Length)).ToArray();
        // eexec data may be stored as hex text; the first four bytes being hex digits or
        // whitespace is taken as the sign of that form.
        if(encrypted.Take(4).All(b=>Uri.IsHexDigit((char)b)||b==9||b==10||b==13||b==32))encrypted=FromHex(encrypted);
        // 55665 is the eexec key, and the first four decrypted bytes are random and dropped.
        byte[] plain=Decrypt(encrypted,55665,4);ReadPrivate(plain);
    }

    public string? NameForCode(int code)=>code is >=0 and <256?_encoding[code]:null;
    public bool HasGlyph(string name)=>_charStrings.ContainsKey(name);

    /// <summary>
    /// Joins the payloads of consecutive ASCII (type 1) and binary (type 2) segments, and stops at
    /// any other marker or at a length that overruns the data.
    /// </summary>
    private static byte[] FromPfb(byte[] data,ref int clearLength)
    {
        var result=new List<byte>(data.Length);int o=0;bool first=true;
        while(o+6<=data.Length&&data[o]==0x80&&(data[o+1]==1||data[o+1]==2))
        {
            // The 4-byte length is read with BitConverter, so it follows the machine's byte order.
            int len=BitConverter.ToInt32(data,o+2);o+=6;if(len<0||o+len>data.Length)break;result.AddRange(data.AsSpan(o,len).ToArray());
            // The first segment holds the clear text, so its length becomes the clear-text length.
            if(first){clearLength=len;first=false;}
            o+=len;
        }
        return result.ToArray();
    }
    private static int FindEexec(byte[] data)
    {
        string sample=Encoding.Latin1.GetString(data);int i=sample.IndexOf("eexec",StringComparison.Ordinal);
        return i>=0?SkipWs(data,i+5):data.Length;
    }
    private static int SkipWs(byte[] data,int i){while(i<data.Length&&(data[i]==9||data[i]==10||data[i]==13||data[i]==32))i++;return i;}
    private static byte[] FromHex(byte[] data)
    {
        var r=new List<byte>(data.Length/2);int hi=-1;
        // Non-hex characters such as line breaks are skipped, and a trailing odd nibble is
        // dropped.
        foreach(byte b in data){int v=b>=48&&b<=57?b-48:b>=65&&b<=70?b-65+10:b>=97&&b<=102?b-97+10:-1;if(v<0)continue;if(hi<0)hi=v;else{r.Add((byte)(hi<<4|v));hi=-1;}}
        return r.ToArray();
    }
    /// <summary>
    /// Type 1 decryption. Each plain byte is the cipher byte XOR the high byte of the running key.
    /// The key then advances using the cipher byte, not the plain byte. The first skip plain bytes
    /// are discarded.
    /// </summary>
    private static byte[] Decrypt(byte[] data,int key,int skip)
    {
        var r=new byte[Math.Max(0,data.Length-skip)];int c=key;
        for(int i=0;i<data.Length;i++){byte b=data[i];byte p=(byte)(b^(c>>8));c=(unchecked((b+c)*52845+22719)&0xFFFF);if(i>=skip)r[i-skip]=p;}
        return r;
    }

    private void ReadClearText(string text)
    {
        int fm=text.IndexOf("/FontMatrix",StringComparison.Ordinal);
        if(fm>=0)
        {
            int lb=text.IndexOf('[',fm),rb=lb<0?-1:text.IndexOf(']',lb);
            if(lb>=0&&rb>lb)
            {
                // Any token that does not parse becomes NaN, and that NaN makes the finiteness
                // check below reject the whole matrix.
                double[] values=text[(lb+1)..rb].Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).Select(v=>double.TryParse(v,NumberStyles.Float,CultureInfo.InvariantCulture,out var n)?n:double.NaN).ToArray();
                if(values.Length==6&&values.All(double.IsFinite))FontMatrix=new(values[0],values[1],values[2],values[3],values[4],values[5]);
            }
        }
        int enc=text.IndexOf("/Encoding",StringComparison.Ordinal);
        if(enc<0)return;
        if(text.AsSpan(enc).StartsWith("/Encoding StandardEncoding",StringComparison.Ordinal))
        {for(int c=0;c<256;c++)_encoding[c]=CffStandardStrings.StandardEncoding(c);return;}
        // The encoding array ends at "readonly def", or at the first " def" when that is absent.
        int end=text.IndexOf("readonly def",enc,StringComparison.Ordinal);if(end<0)end=text.IndexOf(" def",enc,StringComparison.Ordinal);
        var tokens=text[enc..(end>enc?end:text.Length)].Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
        // Only complete "dup code /name put" groups with codes from 0 to 255 are stored, so
        // unmapped codes stay null.
        for(int i=0;i+3<tokens.Length;i++)if(tokens[i]=="dup"&&int.TryParse(tokens[i+1],out int code)&&tokens[i+2].StartsWith('/')&&tokens[i+3]=="put"&&code is >=0 and <256)_encoding[code]=tokens[i+2][1..];
    }

    private void ReadPrivate(byte[] plain)
    {
        // Latin-1 maps each byte to one char, so indices into text are also valid byte offsets
        // into plain. This lets the binary charstring data be cut out by string positions.
        string text=Encoding.Latin1.GetString(plain);
        int li=text.IndexOf("/lenIV",StringComparison.Ordinal);
        if(li>=0&&int.TryParse(text.AsSpan(li+6).TrimStart().ToString().Split(' ','\r','\n')[0],out int value))_lenIV=value;
        int subrs=text.IndexOf("/Subrs",StringComparison.Ordinal), cs=text.IndexOf("/CharStrings",StringComparison.Ordinal);
        if(subrs>=0)
        {
            // Subroutine entries are searched only up to the CharStrings dictionary, or to the end
            // when CharStrings comes first or is absent.
            int pos=subrs, limit=cs>subrs?cs:plain.Length;
            while(pos<limit)
            {
                int dup=text.IndexOf("dup ",pos,StringComparison.Ordinal);if(dup<0||dup>=limit)break;
                var tokens=ReadTokens(text,dup+4,3,out int after);
                // An entry looks like "dup 5 23 RD" followed by 23 binary bytes. A malformed entry
                // resumes the search just past its "dup ".
                if(tokens.Length<3||!int.TryParse(tokens[0],out int index)||!int.TryParse(tokens[1],out int len)||len<0||after+len>plain.Length){pos=dup+4;continue;}
                var stringData=DecryptCharString(plain.AsSpan(after,len).ToArray());
                while(_subrs.Count<=index&&_subrs.Count<65536)_subrs.Add(Array.Empty<byte>());
                if(index<_subrs.Count)_subrs[index]=stringData;
                pos=after+len;
            }
        }
        if(cs>=0)
        {
            // Glyph entries are scanned from just after "begin", or from 12 characters past
            // "/CharStrings", the length of that keyword.
            int pos=text.IndexOf("begin",cs,StringComparison.Ordinal);if(pos<0)pos=cs+12;else pos+=5;
            while(pos<plain.Length)
            {
                int slash=text.IndexOf('/',pos);if(slash<0)break;
                // The name ends at whitespace or at a character that would start another
                // PostScript token.
                int end=slash+1;while(end<text.Length&&!char.IsWhiteSpace(text[end])&&text[end] is not '('&&text[end]is not '/'&&text[end]is not '['&&text[end]is not '{')end++;
                string name=text[(slash+1)..end];
                var tokens=ReadTokens(text,end,2,out int after);
                // An entry looks like "/A 23 RD" followed by 23 binary bytes. On success the scan
                // jumps past the binary data so that bytes within it are not read as names.
                if(tokens.Length==2&&int.TryParse(tokens[0],out int len)&&len>=0&&after+len<=plain.Length)
                {_charStrings[name]=DecryptCharString(plain.AsSpan(after,len).ToArray());pos=after+len;}
                else pos=end;
                // Reaching /FontName after glyphs have been collected marks the end of the
                // CharStrings dictionary.
                if(text.AsSpan(slash,Math.Min(20,text.Length-slash)).StartsWith("/FontName",StringComparison.Ordinal)&&_charStrings.Count>0)break;
            }
        }
    }
    /// <summary>
    /// Reads count whitespace-separated tokens from start. dataStart skips the single space that
    /// follows the last token, such as the one after "RD".
    /// </summary>
    private static string[] ReadTokens(string text,int start,int count,out int dataStart)
    {
        var list=new List<string>();int i=start;
        while(list.Count<count&&i<text.Length)
        {
            while(i<text.Length&&char.IsWhiteSpace(text[i]))i++;int s=i;while(i<text.Length&&!char.IsWhiteSpace(text[i]))i++;if(i>s)list.Add(text[s..i]);
        }
        dataStart=i+1;return list.ToArray();
    }

    private byte[] DecryptCharString(byte[] data)=>_lenIV<0?data:Decrypt(data,4330,_lenIV);

    /// <summary>
    /// depth counts nested accented-character (seac) lookups, and anything deeper than 2 yields
    /// null. Truncated or malformed charstrings stop early, and the outline drawn so far is still
    /// returned.
    /// </summary>
    public PathGeometry? GetOutline(string name,int depth=0)
    {
        if(!_charStrings.TryGetValue(name,out var program)||depth>2)return null;
        var state=new State{Path=new PathGeometry()};
        try{Execute(program,state,0,depth);}catch(Exception ex)when(ex is IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidOperationException){}
        return state.Path;
    }

    private void Execute(byte[] code,State s,int level,int depth)
    {
        // Subroutine nesting deeper than 10 levels is ignored.
        if(level>10)return;
        var stack=s.Stack;int p=0;
        while(p<code.Length&&!s.Ended)
        {
            int b0=code[p++];
            if(b0>=32)
            {
                // Bytes 32–246 encode -107..107, for example 139 gives 0. The ranges 247–250 and
                // 251–254 use one more byte, so 247,0 gives 108 and 250,255 gives 3*256+255+108 =
                // 1131. Byte 255 is followed by a 32-bit big-endian integer.
                if(b0<=246)stack.Add(b0-139);else if(b0<=250)stack.Add((b0-247)*256+code[p++]+108);else if(b0<=254)stack.Add(-(b0-251)*256-code[p++]-108);else {stack.Add((code[p]<<24)|(code[p+1]<<16)|(code[p+2]<<8)|code[p+3]);p+=4;}
                if(stack.Count>64)throw new InvalidOperationException("Type 1 stack overflow");continue;
            }
            switch(b0)
            {
                case 13: // hsbw
                    // hsbw sets the side bearing and starts the pen at (sbx, 0); the width operand
                    // is not used.
                    if(stack.Count>=2){s.SideBearingX=stack[0];s.X=stack[0];s.Y=0;}stack.Clear();break;
                case 21: MoveRelative(s,Get(stack,0),Get(stack,1));stack.Clear();break;
                case 22: MoveRelative(s,Get(stack,0),0);stack.Clear();break;
                case 4: MoveRelative(s,0,Get(stack,0));stack.Clear();break;
                case 5: Line(s,s.X+Get(stack,0),s.Y+Get(stack,1));stack.Clear();break;
                case 6: Line(s,s.X+Get(stack,0),s.Y);stack.Clear();break;
                case 7: Line(s,s.X,s.Y+Get(stack,0));stack.Clear();break;
                case 8: Curve(s,Get(stack,0),Get(stack,1),Get(stack,2),Get(stack,3),Get(stack,4),Get(stack,5));stack.Clear();break;
                // vhcurveto starts with a vertical tangent and ends with a horizontal one, so the
                // first x and last y deltas are zero. hvcurveto below is the mirror case.
                case 30: Curve(s,0,Get(stack,0),Get(stack,1),Get(stack,2),Get(stack,3),0);stack.Clear();break;
                case 31: Curve(s,Get(stack,0),0,Get(stack,1),Get(stack,2),0,Get(stack,3));stack.Clear();break;
                case 9: s.Path.Close();stack.Clear();break;
                case 10: // callsubr
                    // The index is popped, and any operands left below it stay on the shared stack
                    // for the subroutine to use.
                    if(stack.Count!=0){int i=(int)stack[^1];stack.RemoveAt(stack.Count-1);if(i>=0&&i<_subrs.Count)Execute(_subrs[i],s,level+1,depth);break;}break;
                // return ends only the current subroutine; the caller's loop carries on.
                case 11: return;
                // endchar sets Ended, which also stops every enclosing Execute loop.
                case 14: s.Path.Close();s.Ended=true;return;
                case 1: case 3:stack.Clear();break;
                case 12: Escape(code[p++],s,depth);break;
                default:stack.Clear();break;
            }
        }
    }
    private static double Get(List<double> stack,int index)=>index<stack.Count?stack[index]:0;
    /// <summary>
    /// During a flex sequence, moves only record points, and the curves are drawn when flex ends.
    /// </summary>
    private static void MoveRelative(State s,double dx,double dy){s.X+=dx;s.Y+=dy;if(s.Flex)s.FlexPoints.Add((s.X,s.Y));else s.Path.MoveTo(s.X,s.Y);}
    private static void Line(State s,double x,double y){s.X=x;s.Y=y;s.Path.LineTo(x,y);}
    /// <summary>
    /// Each delta is relative to the previous point. For example, from (0,0) with deltas
    /// 10,0,5,5,0,10 the control points are (10,0) and (15,5) and the end point is (15,15).
    /// </summary>
    private static void Curve(State s,double dx1,double dy1,double dx2,double dy2,double dx3,double dy3)
    {double x1=s.X+dx1,y1=s.Y+dy1,x2=x1+dx2,y2=y1+dy2;s.X=x2+dx3;s.Y=y2+dy3;s.Path.CurveTo(x1,y1,x2,y2,s.X,s.Y);}

    private void Escape(int op,State s,int depth)
    {
        var stack=s.Stack;
        switch(op)
        {
            // seac draws a base and an accent from StandardEncoding codes, then ends the glyph.
            case 6:
                if(stack.Count>=5)
                {
                    double asb=stack[0],adx=stack[1],ady=stack[2];
                    string? bchar=CffStandardStrings.StandardEncoding((int)stack[3]), achar=CffStandardStrings.StandardEncoding((int)stack[4]);
                    if(bchar is not null&&GetOutline(bchar,depth+1) is { } basePath)CffFont.Append(s.Path,basePath,0,0);
                    // The accent is placed relative to the base: its offset adds the difference
                    // between this glyph's side bearing and the given asb to the accent's x
                    // offset.
                    if(achar is not null&&GetOutline(achar,depth+1) is { } accentPath)CffFont.Append(s.Path,accentPath,s.SideBearingX-asb+adx,ady);
                }
                stack.Clear();s.Ended=true;break;
            // sbw sets both side-bearing coordinates as the starting point.
            case 7 when stack.Count>=4: s.SideBearingX=stack[0];s.X=stack[0];s.Y=stack[1];stack.Clear();break;
            case 12:
                // div pops the divisor from the top and the dividend beneath it. A zero divisor
                // gives 0.
                if(stack.Count>=2){double divisor=stack[^1],dividend=stack[^2];stack.RemoveRange(stack.Count-2,2);stack.Add(divisor!=0?dividend/divisor:0);}
                break;
            case 16:
                if(stack.Count<2){stack.Clear();break;}
                // callothersubr pops the subroutine number and then the argument count, which is
                // clamped to the operands actually present.
                int subr=(int)stack[^1],argCount=(int)stack[^2];stack.RemoveRange(stack.Count-2,2);argCount=Math.Clamp(argCount,0,stack.Count);
                var args=stack.GetRange(stack.Count-argCount,argCount);stack.RemoveRange(stack.Count-argCount,argCount);
                if(subr==1){s.Flex=true;s.FlexPoints.Clear();}
                else if(subr==0)
                {
                    s.Flex=false;
                    // The flex points are a reference point followed by six points, which form the
                    // two Bézier curves.
                    if(s.FlexPoints.Count>=7)
                    {var pts=s.FlexPoints;s.Path.CurveTo(pts[1].X,pts[1].Y,pts[2].X,pts[2].Y,pts[3].X,pts[3].Y);s.Path.CurveTo(pts[4].X,pts[4].Y,pts[5].X,pts[5].Y,pts[6].X,pts[6].Y);s.X=pts[6].X;s.Y=pts[6].Y;}
                    // Y is pushed before X, so the two later pop operators return X first and Y
                    // second for setcurrentpoint.
                    s.PsStack.Push(s.Y);s.PsStack.Push(s.X);
                }
                else if(subr==3)s.PsStack.Push(3);
                else for(int i=args.Count-1;i>=0;i--)s.PsStack.Push(args[i]);
                break;
            case 17:stack.Add(s.PsStack.Count>0?s.PsStack.Pop():0);break;
            case 33:if(stack.Count>=2){s.X=stack[0];s.Y=stack[1];}stack.Clear();break;
            default:stack.Clear();break;
        }
    }
    /// <summary>
    /// One State is shared by a glyph's program and every subroutine it calls, so operands, the
    /// current point and the flex state pass between them.
    /// </summary>
    private sealed class State
    {
        public required PathGeometry Path;
        public double X,Y,SideBearingX;
        public bool Flex,Ended;
        public readonly List<double> Stack=new();
        public readonly Stack<double> PsStack=new();
        public readonly List<(double X,double Y)> FlexPoints=new();
    }
}
