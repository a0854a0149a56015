/*
 * Decodes JPEG 2000 data, either a bare codestream or a JP2 box file, into one integer sample
 * array per channel plus the precision of each channel. Decode chooses the path from the first two
 * bytes. DecodeJp2 walks the boxes with Parser, which gathers colour space, palette, component
 * mapping and channel definitions and hands the embedded codestream to Codestream. Codestream
 * reads main and tile-part header markers into default and per-tile coding state, then decodes
 * each tile: it builds the geometry, reads packets through PacketReader and TagTree, decodes
 * code-blocks with BlockCoder, and inverts the wavelet and component transforms. DecodeJp2 then
 * applies the palette, channel selection and YCbCr conversion, in that order.
 */
using System.Buffers.Binary;

namespace CydeVan.Filters;

internal static class JpxDecoder
{
    /// <summary>
    /// Code-block style flag bits. NewSegment and BlockCoder test the same bits as literals: 1
    /// turns on raw passes, 2 resets contexts before each pass, 4 ends a segment after every pass,
    /// 8 makes contexts vertically causal, and 32 adds segmentation symbols after each cleanup
    /// pass.
    /// </summary>
    private const int Bypass = 1;
    private const int Reset = 2;
    private const int TermAll = 4;
    private const int VerticalCausal = 8;
    private const int SegmentationSymbols = 32;

    /// <summary>
    /// A bare codestream is recognised by FF 4F at offset 0 in data of at least 4 bytes, and any
    /// other data goes through the JP2 box parser. Malformed input that makes indexing, arithmetic
    /// or argument checks throw one of the listed exception types is rethrown as PdfException, so
    /// callers handle a single error type.
    /// </summary>
    public static JpxImage Decode(byte[] data)
    {
        try { return data.Length >= 4 && data[0] == 0xff && data[1] == 0x4f ? new Codestream(data, 0, data.Length).Decode() : DecodeJp2(data); }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException or InvalidOperationException or OverflowException or DivideByZeroException) { throw new PdfException("Damaged JPEG 2000 data.", ex); }
    }

    private static JpxImage DecodeJp2(byte[] data)
    {
        // Parser collects box contents into its fields; the image it produces is post-processed
        // below.
        var p = new Parser { data = data };
        p.ReadBoxes(0, p.data.Length);
        // When no jp2c box yielded an image, the whole buffer is scanned for the first SOC marker
        // followed directly by SIZ, and decoding starts there; if none is found the data is
        // rejected.
        p.image ??= TryRawCodestream(p.data) ?? throw new PdfException("JPEG 2000 data without codestream.");
        p.image.ColorSpace = p.colorSpace;
        p.image.HasIcc = p.icc;
        // Palette expansion runs only when both a pclr and a cmap box were seen. Each cmap entry
        // produces one output channel. Kind 1 looks the source samples up in the named palette
        // column and takes that column's depth as precision. Indices are clamped into the column,
        // so a sample of 300 in a 256-entry palette reads entry 255. Other kinds copy the channel
        // and its precision unchanged.
        if (p.palette != null && p.mapping != null)
        {
            var ch = new List<int[]>(); var pr = new List<int>();
            foreach (var (index, kind, palette) in p.mapping)
            {
                if (kind == 1 && palette < p.palette.Length)
                {
                    var src = p.image.Channels[index]; var dst = new int[src.Length]; var row = p.palette[palette];
                    for (int i=0;i<src.Length;i++) dst[i] = row[Math.Clamp(src[i],0,row.Length-1)];
                    ch.Add(dst); pr.Add(p.paletteDepth[palette]);
                }
                else { ch.Add(p.image.Channels[index]); pr.Add(p.image.Precision[index]); }
            }
            // The new image takes the mapped channel list, so channel indices in a cdef box refer
            // to the mapped channels.
            p.image = new JpxImage { Width = p.image.Width, Height = p.image.Height, Channels = ch.ToArray(), Precision = pr.ToArray(), ColorSpace = p.image.ColorSpace, HasIcc = p.image.HasIcc };
        }
        // Channel definitions keep only the in-range colour channels (type 0), ordered by
        // association, and then append the first in-range opacity channel (type 1 or 2). When no
        // colour definition is in range, the channels are left as they are.
        if (p.definitions != null)
        {
            var colour = p.definitions.Where(d => d.type == 0 && d.index < p.image.Channels.Length).OrderBy(d => d.association).ToList();
            var alpha = p.definitions.FirstOrDefault(d => (d.type==1||d.type==2) && d.index < p.image.Channels.Length);
            if (colour.Count > 0)
            {
                var keep = colour.Select(d => d.index).ToList();
                // The predicate from the FirstOrDefault call is tested again because
                // FirstOrDefault on a tuple sequence yields an all-zero tuple when nothing
                // matches, and that must not add channel 0 as alpha.
                if (p.definitions.Any(d => (d.type==1||d.type==2) && d.index < p.image.Channels.Length)) keep.Add(alpha.index);
                p.image.Channels = keep.Select(i => p.image.Channels[i]).ToArray();
                p.image.Precision = keep.Select(i => p.image.Precision[i]).ToArray();
                // The alpha channel was appended last, so its index is the final position.
                if (keep.Count > colour.Count) p.image.AlphaChannel = keep.Count - 1;
            }
        }
        // Colour space value 18, with at least three colour channels, triggers the in-place
        // YCbCr-to-RGB conversion.
        if (p.image.ColorSpace == 18 && p.image.ColorChannels >= 3) ConvertSycc(p.image);
        return p.image;
    }

    /// <summary>
    /// Linear search for an SOC marker immediately followed by SIZ; the first hit is decoded
    /// through to the end of the data.
    /// </summary>
    private static JpxImage TryRawCodestream(byte[] data)
    {
        for (int p=0;p+1<data.Length;p++) if (data[p]==0xff && data[p+1]==0x4f && p+3<data.Length && data[p+2]==0xff && data[p+3]==0x51)
            return new Codestream(data, p, data.Length).Decode();
        return null;
    }

    /// <summary>
    /// Channels 0, 1 and 2 are read as Y, Cb and Cr, and R, G and B are written back into the same
    /// arrays. Chroma is centred at half the range, and every result is rounded and clamped to [0,
    /// max]. All three use channel 0's precision: with precision 8, center is 128 and max is 255.
    /// </summary>
    private static void ConvertSycc(JpxImage image){ var y=image.Channels[0]; var cb=image.Channels[1]; var cr=image.Channels[2]; int max=(1<<image.Precision[0])-1; int center=1<<(image.Precision[0]-1); for(int i=0;i<y.Length;i++){ double Y=y[i],Cb=cb[i]-center,Cr=cr[i]-center; y[i]=Math.Clamp((int)Math.Round(Y+1.402*Cr),0,max); cb[i]=Math.Clamp((int)Math.Round(Y-0.344136*Cb-0.714136*Cr),0,max); cr[i]=Math.Clamp((int)Math.Round(Y+1.772*Cb),0,max);} }

    /// <summary>
    /// Per-component values from SIZ. XRsiz and YRsiz are subsampling factors on the reference grid
    /// and are never below 1.
    /// </summary>
    private sealed class ComponentInfo { public int Precision; public bool Signed; public int XRsiz; public int YRsiz; }
    /// <summary>
    /// Coding parameters from a COD or COC marker. Clone is a shallow copy, so the precinct
    /// exponent arrays are shared with the original; ReadStyle always allocates fresh arrays rather
    /// than editing them.
    /// </summary>
    private sealed class CodingStyle
    {
        /// <summary>
        /// True when precinct sizes are given explicitly; otherwise every precinct exponent is 15.
        /// </summary>
        public bool Precincts;
        public int Levels;
        /// <summary>
        /// Exponents already include the added 2, so a stored 6 means 64-sample-wide code-blocks.
        /// </summary>
        public int CodeBlockWidthExp;
        public int CodeBlockHeightExp;
        /// <summary>
        /// Bit flags that NewSegment and BlockCoder test.
        /// </summary>
        public int BlockStyle;
        /// <summary>
        /// Selects the integer 5/3 path with integer subband buffers, rather than the float 9/7
        /// path.
        /// </summary>
        public bool Reversible;
        public bool Sop;
        public bool Eph;
        public int[] PrecinctWidthExp=[], PrecinctHeightExp=[];
        public CodingStyle Clone(){ return (CodingStyle)MemberwiseClone(); }
    }
    /// <summary>
    /// Quantization parameters from QCD or QCC. Style 0 stores exponents only; style 1 stores one
    /// base exponent and mantissa from which MakeBand derives every band; other styles store one
    /// pair per subband.
    /// </summary>
    private sealed class Quantization
    {
        public int Style;
        public int GuardBits;
        public int[] Exponent=[], Mantissa=[];
        public Quantization Clone(){ return (Quantization)MemberwiseClone(); }
    }
    /// <summary>
    /// State accumulated while walking boxes. colorSpace and icc are taken from the first usable
    /// colr box, and image holds the first decoded jp2c codestream.
    /// </summary>
    private sealed class Parser { public byte[] data; public int colorSpace; public bool icc; public int[] paletteDepth; public int[][] palette; public List<(int,int,int)> mapping; public List<(int index,int type,int association)> definitions; public JpxImage image;
        /// <summary>
        /// Each box starts with a 4-byte length and a 4-character type. Length 1 means an 8-byte
        /// length follows and the header is 16 bytes; length 0 means the box runs to the end of the
        /// range. Box ends are clipped to the range. In pclr, each depth byte gives (low 7 bits)+1
        /// bits, and each entry stores a component in ceil(depth/8) big-endian bytes: depth byte
        /// 0x07 gives 8 bits in 1 byte, and 0x0b gives 12 bits in 2 bytes. The total entry size is
        /// checked against the box end before anything is read.
        /// </summary>
        internal void ReadBoxes(int start,int end){for(int p=start;p+8<=end;){long l=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p)); string t=System.Text.Encoding.ASCII.GetString(data,p+4,4); int h=8; if(l==1){l=(long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(p+8));h=16;} else if(l==0)l=end-p; int n=(int)Math.Min(end,p+l),q=p+h; switch(t){case"jp2h":ReadBoxes(q,n);break;case"colr":if(colorSpace==0&&!icc){byte m=data[q]; if(m==1) colorSpace=(int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(q+3)); else if(m==2||m==3) icc=true;}break; case"pclr":int e=BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(q));int components=data[q+2];paletteDepth=new int[components];for(int i=0;i<components;i++)paletteDepth[i]=(data[q+3+i]&0x7f)+1;long entryBytes=0;for(int i=0;i<components;i++)entryBytes+=(paletteDepth[i]+7)/8;if(q+3L+components+entryBytes*e>n)throw new PdfException("Invalid JPEG 2000 palette box.");PdfLimits.Current.CheckDecodedSize((long)e*components*4);palette=new int[components][];for(int i=0;i<components;i++)palette[i]=new int[e];int entry=q+3+components;for(int row=0;row<e;row++)for(int c=0;c<components;c++){int bytes=(paletteDepth[c]+7)/8;int v=0;for(int b=0;b<bytes;b++)v=(v<<8)|data[entry++];palette[c][row]=v;} break;case"cmap":mapping=[];for(int m=q;m+4<=n;m+=4)mapping.Add((BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(m)),data[m+2],data[m+3]));break;case"cdef":definitions=[];int count=BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(q));for(int m=0;m<count;m++){int d=q+2+6*m;definitions.Add((BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(d)),BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(d+2)),BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(d+4))));}break; case"jp2c":image??=new Codestream(data,q,n).Decode();break;} p=n; if(l<=0)break;}}
    }

    /// <summary>
    /// One progression-order change entry: resolution and component start, exclusive layer,
    /// resolution and component ends, and the packet order code passed to Order.
    /// </summary>
    private readonly record struct ProgressionChange(int ResolutionStart,int ComponentStart,int LayerEnd,int ResolutionEnd,int ComponentEnd,int Order);
    private sealed class Codestream
    {
        /// <summary>
        /// Lifting coefficients and scaling factor of the irreversible 9/7 wavelet. Lift97 applies
        /// them in reverse order to invert the transform, and it scales odd samples by 0.8128931,
        /// the reciprocal of K.
        /// </summary>
        private const float Alpha=-1.5861343f;
        private const float Beta=-0.052980117f;
        private const float Gamma=0.8829111f;
        private const float Delta=0.44350687f;
        private const float K=1.2301741f;
        /// <summary>
        /// _width and _height are the image's far edges on the reference grid and _x0/_y0 its
        /// origin, so the visible size is the difference. The tile grid starts at _tileX0/_tileY0.
        /// _progression, _layers and _mct are main-header defaults that each tile copies when its
        /// first tile part appears.
        /// </summary>
        private readonly byte[] _d; private readonly int _end; private int _width,_height,_x0,_y0,_tileWidth,_tileHeight,_tileX0,_tileY0,_progression,_layers;private bool _mct; private List<ProgressionChange> _progressionChanges;
        /// <summary>
        /// _packedHeaders holds PPM segments as (index, bytes). _tilePartOrder lists tile indices
        /// in the order their tile parts appear, so PPM chunks can be matched to tile parts. _p is
        /// the parsing cursor into _d.
        /// </summary>
        private ComponentInfo[] _components=[]; private CodingStyle _style=new(); private CodingStyle[] _componentStyles=[]; private Quantization _quantization=new(); private Quantization[] _componentQuantization=[]; private int[] _roiShift=[]; private readonly List<(int,byte[])> _packedHeaders=[]; private readonly List<int> _tilePartOrder=[]; private int _p;
        public Codestream(byte[] data,int start,int end){_d=data;_end=Math.Min(end,data.Length);_p=start;}
        /// <summary>
        /// U32 saturates at int.MaxValue so that a large 32-bit field never turns negative when
        /// cast.
        /// </summary>
        private int U16(int p)=>BinaryPrimitives.ReadUInt16BigEndian(_d.AsSpan(p)); private int U32(int p)=>(int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(p)),int.MaxValue);
        public JpxImage Decode()
        {
            // tiles gathers every tile's state across all of its tile parts. pending is the most
            // recently started tile, and markers met outside a tile-part header apply to it.
            if(U16(_p)!=0xff4f)throw new PdfException("Missing JPEG 2000 SOC marker."); _p+=2; var tiles=new Dictionary<int,TilePart>(); TilePart pending=null;
            while(_p+2<=_end)
            {
                // The EOC marker ends parsing, and any value below 0xff30 cannot be a marker.
                int marker=U16(_p); if(marker==0xffd9)break; if(marker<0xff30)throw new PdfException("Invalid JPEG 2000 marker.");
                // Markers 0xff30 to 0xff3f have no length field, so l is 0 and the cursor update
                // at the end of the loop moves just past the 2-byte marker (b+0-2 = _p+2).
                int l=marker is >=0xff30 and <=0xff3f?0:U16(_p+2); int b=_p+4;
                switch(marker)
                {
                    case 0xff51:ReadSiz(b);break;
                    case 0xff52:
                        // Before any tile part, COD sets the main defaults; after one, it updates
                        // the most recent tile.
                        if(pending==null)ReadCod(b,ref _style,ref _progression,ref _layers,ref _mct,_componentStyles); else ReadCod(b,ref pending.Style,ref pending.Progression,ref pending.Layers,ref pending.Mct,pending.ComponentStyles);break;
                    case 0xff53:ReadCoc(b,pending?.Style??_style,pending?.ComponentStyles??_componentStyles);break;
                    // A new QCD clears the tile's per-component overrides so that the new default
                    // applies to every component.
                    case 0xff5c:if(pending==null){_quantization=ReadQuantization(b,b+l-2);}else{pending.Quantization=ReadQuantization(b,b+l-2);Array.Clear(pending.ComponentQuantization);}break;
                    // The component index is one byte when there are fewer than 257 components and
                    // two bytes otherwise; the same rule appears in every component-indexed
                    // marker.
                    case 0xff5d:{int c=_components.Length<257?_d[b]:U16(b);int p=b+(_components.Length<257?1:2);(pending?.ComponentQuantization??_componentQuantization)[c]=ReadQuantization(p,b+l-2);break;}
                    // RGN: the byte after the component index is the ROI style and is skipped; the
                    // next byte is the shift.
                    case 0xff5e:{int c=_components.Length<257?_d[b]:U16(b);int p=b+(_components.Length<257?1:2);(pending?.RoiShift??_roiShift)[c]=_d[p+1];break;}
                    // POC entries are 5+2*size bytes each, 7 when size is 1. In order they hold
                    // resolution start, component start, 16-bit layer end, resolution end,
                    // component end and order. A component end of 0 stands for 256. In the main
                    // header the list replaces the defaults; a tile that already owns its list
                    // appends to it.
                    case 0xff5f:{var changes=new List<ProgressionChange>();int size=_components.Length<257?1:2;for(int p=b;p+5+2*size<=b+l-2;p+=5+2*size){int componentEnd=size==1?_d[p+4+size]:U16(p+4+size);if(componentEnd==0)componentEnd=256;changes.Add(new(_d[p],size==1?_d[p+1]:U16(p+1),U16(p+1+size),_d[p+3+size],componentEnd,_d[p+4+2*size]));}if(pending==null){_progressionChanges=changes;}else if(pending.OwnProgressionChanges){pending.ProgressionChanges.AddRange(changes);}else{pending.ProgressionChanges=changes;pending.OwnProgressionChanges=true;}break;}
                    // PPM: the first byte is the segment index, and l-3 excludes the two length
                    // bytes and that index byte.
                    case 0xff60:_packedHeaders.Add((_d[b],_d.AsSpan(b+1,l-3).ToArray()));break;
                    case 0xff61: pending?.PackedHeaders.Add((_d[b],_d.AsSpan(b+1,l-3).ToArray()));break;
                    // SOT: tile index, then the tile-part length measured from the SOT marker,
                    // with 0 meaning the part runs to the end of the codestream.
                    case 0xff90:
                    {
                        int tile=U16(b);int psot=U32(b+2);
                        // The first tile part of a tile snapshots the main-header state, cloning
                        // styles and copying the override arrays so that tile-level edits leave
                        // the defaults untouched. ProgressionChanges still shares the main list,
                        // which is why OwnProgressionChanges is checked before appending.
                        if(!tiles.TryGetValue(tile,out pending))tiles[tile]=pending=new TilePart{Tile=tile,Style=_style.Clone(),ComponentStyles=_componentStyles.Select(s=>s?.Clone()).ToArray(),Quantization=_quantization.Clone(),ComponentQuantization=_componentQuantization.ToArray(),RoiShift=_roiShift.ToArray(),Progression=_progression,Layers=_layers,Mct=_mct,ProgressionChanges=_progressionChanges};
                        int end=psot==0?_end:Math.Min(_end,_p+psot);_tilePartOrder.Add(tile);
                        _p=b+l-2; int previousHeaders=pending.PackedHeaders.Count;
                        // Tile-part header markers are read until SOD (0xff93) or the end of the
                        // tile part.
                        while(_p+4<=end&&U16(_p)!=0xff93)
                        {
                            int m=U16(_p),n=U16(_p+2),cb=_p+4;
                            switch(m)
                            {
                                // A tile-level COD drops earlier COC overrides so that it governs
                                // every component of the tile.
                                case 0xff52:ReadCod(cb,ref pending.Style,ref pending.Progression,ref pending.Layers,ref pending.Mct,pending.ComponentStyles);Array.Clear(pending.ComponentStyles);break;
                                case 0xff53:ReadCoc(cb,pending.Style,pending.ComponentStyles);break;
                                case 0xff5c:pending.Quantization=ReadQuantization(cb,cb+n-2);Array.Clear(pending.ComponentQuantization);break;
                                case 0xff5d:pending.ComponentQuantization[_components.Length<257?_d[cb]:U16(cb)]=ReadQuantization(cb+(_components.Length<257?1:2),cb+n-2);break;
                                case 0xff5e:pending.RoiShift[_components.Length<257?_d[cb]:U16(cb)]=_d[cb+(_components.Length<257?1:2)+1];break;
                                case 0xff5f:
                                    _p=cb-4;
                                    int size=_components.Length<257?1:2; var tpChanges=new List<ProgressionChange>();
                                    for(int p=cb;p+5+2*size<=cb+n-2;p+=5+2*size){int componentEnd=size==1?_d[p+4+size]:U16(p+4+size);if(componentEnd==0)componentEnd=256;tpChanges.Add(new(_d[p],size==1?_d[p+1]:U16(p+1),U16(p+1+size),_d[p+3+size],componentEnd,_d[p+4+2*size]));}
                                    // The first POC in a tile replaces the inherited list; later
                                    // ones extend the tile's own list.
                                    if(pending.OwnProgressionChanges)pending.ProgressionChanges.AddRange(tpChanges);else pending.ProgressionChanges=tpChanges;pending.OwnProgressionChanges=true;
                                    break;
                                case 0xff61:pending.PackedHeaders.Add((_d[cb],_d.AsSpan(cb+1,n-3).ToArray()));break;
                                case 0xff60:break;
                            }
                            _p=cb+n-2;
                        }
                        // When one tile-part header holds several PPT segments, they are reordered
                        // by their index byte, but only within that tile part.
                        if(pending.PackedHeaders.Count-previousHeaders>1)
                        {
                            var ordered=pending.PackedHeaders.Skip(previousHeaders).OrderBy(h=>h.Item1).ToList();
                            pending.PackedHeaders.RemoveRange(previousHeaders,ordered.Count);pending.PackedHeaders.AddRange(ordered);
                        }
                        // Skips the SOD marker and records the remaining bytes as body data for
                        // the tile, then jumps to the end of the tile part.
                        _p+=2;if(_p<end)pending.Data.Add((_p,end));_p=end;continue;
                    }
                }
                // A length below 2 on a marker that carries a length cannot cover its own length
                // field, so parsing stops there.
                _p=b+l-2; if(l<2&&(marker<0xff30||marker>0xff3f))break;
            }
            // SIZ is what sizes _components, so an empty array means it never appeared.
            if(_components.Length==0)throw new PdfException("JPEG 2000 codestream without SIZ marker.");
            int w=_width-_x0,h=_height-_y0;PdfLimits.Current.CheckImage(w,h);
            var output=new int[_components.Length][]; var outputWidth=new int[_components.Length];
            // Each component's size follows its subsampling: ceil(x1/XRsiz) - ceil(x0/XRsiz). For
            // example, width 101, origin 0 and XRsiz 2 give 51 columns.
            for(int c=0;c<_components.Length;c++){int cw=Ceil(_width,_components[c].XRsiz)-Ceil(_x0,_components[c].XRsiz),ch=Ceil(_height,_components[c].YRsiz)-Ceil(_y0,_components[c].YRsiz);PdfLimits.Current.CheckDecodedSize((long)cw*ch*4);output[c]=new int[(long)cw*ch];outputWidth[c]=cw;}
            // PPM data holds packet headers for all tile parts in sequence. Its chunks are
            // assigned to tile parts in the order those parts appeared, and each chunk is appended
            // after the tile's own PPT entries.
            if(_packedHeaders.Count>0)
            {
                int i=0; foreach(var packed in SplitPpm()){if(i<_tilePartOrder.Count&&tiles.TryGetValue(_tilePartOrder[i],out var part))part.PackedHeaders.Add((part.PackedHeaders.Count,packed));i++;}
            }
            // Tiles are decoded in index order, and each writes only its own area of the component
            // buffers.
            foreach(var tile in tiles.Values.OrderBy(t=>t.Tile))DecodeTile(tile,output,outputWidth);
            var final=new int[_components.Length][];
            for(int c=0;c<_components.Length;c++)
            {
                // Subsampled components are expanded to full image size by nearest-neighbour
                // lookup: with XRsiz 2 and origin 0, x=5 reads source column 2.
                var info=_components[c]; if(info.XRsiz==1&&info.YRsiz==1){final[c]=output[c];continue;}
                var channel=new int[(long)w*h]; int cx=Ceil(_x0,info.XRsiz),cy=Ceil(_y0,info.YRsiz);
                int cw=outputWidth[c],ch=cw==0?0:output[c].Length/cw;
                for(int y=0;y<h;y++){int sy=Math.Clamp((y+_y0)/info.YRsiz-cy,0,Math.Max(0,ch-1));for(int x=0;x<w;x++){int sx=Math.Clamp((x+_x0)/info.XRsiz-cx,0,Math.Max(0,cw-1));channel[(long)y*w+x]=ch==0?0:output[c][(long)sy*cw+sx];}}
                final[c]=channel;
            }
            return new JpxImage{Width=w,Height=h,Channels=final,Precision=_components.Select(c=>c.Precision).ToArray()};
        }

        /// <summary>
        /// Concatenates PPM segments sorted by index, then splits the result into chunks, each
        /// prefixed by a 4-byte big-endian length; a final chunk that is too short is clipped to
        /// the bytes available.
        /// </summary>
        private IEnumerable<byte[]> SplitPpm()
        {
            byte[] all=_packedHeaders.OrderBy(h=>h.Item1).SelectMany(h=>h.Item2).ToArray(); int p=0;
            while(p+4<=all.Length){int n=(int)BinaryPrimitives.ReadUInt32BigEndian(all.AsSpan(p));p+=4;n=Math.Min(n,all.Length-p);yield return all.AsSpan(p,n).ToArray();p+=n;}
        }

        private void ReadSiz(int p)
        {
            // p points just past the length field. The first two bytes (capabilities) are skipped,
            // and eight 32-bit fields follow.
            _width=U32(p+2);_height=U32(p+6);_x0=U32(p+10);_y0=U32(p+14);_tileWidth=U32(p+18);_tileHeight=U32(p+22);_tileX0=U32(p+26);_tileY0=U32(p+30);
            // Rejects a component count outside 1..16384, empty tiles, an empty image, and a tile
            // grid that starts after the image origin or whose first tile does not reach it.
            int n=U16(p+34);if(n<=0||n>16384||_tileWidth<=0||_tileHeight<=0||_width<=_x0||_height<=_y0||_tileX0>_x0||_tileY0>_y0||_tileX0+(long)_tileWidth<=_x0||_tileY0+(long)_tileHeight<=_y0)throw new PdfException("Invalid JPEG 2000 image size.");
            // Ssiz holds precision-1 in its low 7 bits and the sign in the top bit, so 0x87 means
            // signed 8-bit; subsampling 0 is treated as 1.
            _components=new ComponentInfo[n];for(int i=0;i<n;i++){int q=p+36+3*i;_components[i]=new ComponentInfo{Precision=(_d[q]&0x7f)+1,Signed=(_d[q]&0x80)!=0,XRsiz=Math.Max(1,(int)_d[q+1]),YRsiz=Math.Max(1,(int)_d[q+2])};if(_components[i].Precision>31)throw new PdfException("Unsupported JPEG 2000 precision.");}
            // The per-component override arrays are sized here, so COC, QCC and RGN lookups depend
            // on SIZ having been read.
            _componentStyles=new CodingStyle[n];_componentQuantization=new Quantization[n];_roiShift=new int[n];
        }
        /// <summary>
        /// Scod bit 1 means explicit precinct sizes, bit 2 SOP markers and bit 4 EPH markers.
        /// Existing COC styles receive the new SOP and EPH settings, because those are packet-level
        /// properties shared by all components.
        /// </summary>
        private void ReadCod(int p,ref CodingStyle style,ref int progression,ref int layers,ref bool mct,CodingStyle[] componentStyles)
        {
            int scod=_d[p];progression=_d[p+1];layers=U16(p+2);mct=_d[p+4]!=0;
            style=ReadStyle(p+5,(scod&1)!=0);style.Sop=(scod&2)!=0;style.Eph=(scod&4)!=0;
            foreach(var componentStyle in componentStyles) if(componentStyle!=null){componentStyle.Sop=style.Sop;componentStyle.Eph=style.Eph;}
        }
        /// <summary>
        /// A COC style inherits SOP and EPH from the current default style; an out-of-range
        /// component index is ignored.
        /// </summary>
        private void ReadCoc(int p,CodingStyle main,CodingStyle[] componentStyles)
        {
            int c=_components.Length<257?_d[p]:U16(p),q=p+(_components.Length<257?1:2);
            var style=ReadStyle(q+1,(_d[q]&1)!=0);style.Sop=main.Sop;style.Eph=main.Eph;
            if(c<componentStyles.Length)componentStyles[c]=style;
        }
        private CodingStyle ReadStyle(int p,bool precincts)
        {
            // Code-block exponents are the stored nibble plus 2, and transform byte 1 means
            // reversible 5/3.
            var style=new CodingStyle{Precincts=precincts,Levels=_d[p],CodeBlockWidthExp=(_d[p+1]&15)+2,CodeBlockHeightExp=(_d[p+2]&15)+2,BlockStyle=_d[p+3],Reversible=_d[p+4]==1};
            // An exponent sum of at most 12 keeps a code-block to 4096 samples, such as 64x64 or
            // 128x32, and more than 32 decomposition levels is rejected.
            if(style.Levels>32||style.CodeBlockWidthExp+style.CodeBlockHeightExp>12)throw new PdfException("Invalid JPEG 2000 coding style.");
            style.PrecinctWidthExp=new int[style.Levels+1];style.PrecinctHeightExp=new int[style.Levels+1];
            // Each precinct byte holds the width exponent in the low nibble and the height
            // exponent in the high nibble. Without explicit precincts, 15 makes a precinct cover
            // any practical resolution.
            for(int r=0;r<=style.Levels;r++)if(precincts){style.PrecinctWidthExp[r]=_d[p+5+r]&15;style.PrecinctHeightExp[r]=_d[p+5+r]>>4;}else style.PrecinctWidthExp[r]=style.PrecinctHeightExp[r]=15;
            return style;
        }
        private Quantization ReadQuantization(int p,int end)
        {
            // The style byte holds the quantization style in its low 5 bits and the number of
            // guard bits in its top 3.
            var q=new Quantization{Style=_d[p]&31,GuardBits=_d[p]>>5};var exponents=new List<int>();var mantissas=new List<int>();
            // Style 0 uses one byte per band with the exponent in the top 5 bits; the other styles
            // use 16-bit values with a 5-bit exponent and an 11-bit mantissa.
            if(q.Style==0)for(int p2=p+1;p2<end;p2++){exponents.Add(_d[p2]>>3);mantissas.Add(0);}
            else for(int p2=p+1;p2+1<end;p2+=2){int v=U16(p2);exponents.Add(v>>11);mantissas.Add(v&2047);}
            q.Exponent=exponents.ToArray();q.Mantissa=mantissas.ToArray();return q;
        }
        /// <summary>
        /// Ceiling division for non-negative values, computed in long so that large coordinates
        /// cannot overflow.
        /// </summary>
        private static int Ceil(long a,long b)=>(int)((a+b-1)/b);
        /// <summary>
        /// Ceiling of a divided by 2^shift, for example CeilShift(5,1) = 3.
        /// </summary>
        private static int CeilShift(int a,int shift)=>(int)(((long)a+(1L<<shift)-1)>>shift);

        private void DecodeTile(TilePart part,int[][] output,int[] outputWidth)
        {
            // Tiles are numbered row by row, so the column and row come from the index. The tile
            // rectangle is clipped to the image, and a tile with no area is skipped.
            int tilesX=Ceil(_width-_tileX0,_tileWidth),tx=part.Tile%tilesX,ty=part.Tile/tilesX;
            int tx0=Math.Max(_tileX0+tx*_tileWidth,_x0),ty0=Math.Max(_tileY0+ty*_tileHeight,_y0);
            int tx1=Math.Min(_tileX0+(tx+1)*_tileWidth,_width),ty1=Math.Min(_tileY0+(ty+1)*_tileHeight,_height);
            if(tx1<=tx0||ty1<=ty0)return;
            var components=new TileComponent[_components.Length];
            for(int c=0;c<components.Length;c++)
            {
                var info=_components[c]; var style=part.ComponentStyles[c]??part.Style;
                var q=part.ComponentQuantization[c]??part.Quantization;
                // The tile rectangle is mapped into component coordinates with ceiling division by
                // the subsampling factors.
                var tc=new TileComponent{X0=Ceil(tx0,info.XRsiz),Y0=Ceil(ty0,info.YRsiz),X1=Ceil(tx1,info.XRsiz),Y1=Ceil(ty1,info.YRsiz),Style=style,Quantization=q,RoiShift=part.RoiShift[c]};
                BuildResolutions(tc,info,tx0,ty0);components[c]=tc;
            }
            // All body ranges of the tile are joined into one buffer, and segment chunk offsets
            // recorded by TakeBody index into this buffer.
            var bodyList=new List<byte>();foreach(var(start,end)in part.Data)bodyList.AddRange(_d.AsSpan(start,end-start).ToArray());byte[] body=bodyList.ToArray();
            // With PPM or PPT data, packet headers come from their own stream and only bodies are
            // read from body.
            byte[] packetHeaders=part.PackedHeaders.Count>0?part.PackedHeaders.SelectMany(h=>h.Item2).ToArray():null;
            var reader=new PacketReader(body,packetHeaders);
            foreach(var(layer,resolutionIndex,componentIndex,precinctIndex)in Packets(part,components,tx0,ty0))
            {
                // Packets listed by the progression but absent from the data are simply not read,
                // so truncated tiles decode what they contain.
                if(reader.AtEnd)break;
                var tc=components[componentIndex]; if(resolutionIndex>=tc.Resolutions.Length)continue;
                var res=tc.Resolutions[resolutionIndex]; if(precinctIndex>=res.Precincts.Length)continue;
                ReadPacket(reader,res.Precincts[precinctIndex],layer,tc.Style);
            }
            var decoded=new float[components.Length][];
            var integer=new int[components.Length][];
            for(int c=0;c<components.Length;c++)
            {
                var tc=components[c];
                // Blocks are decoded only after every packet is read, because a block's coding
                // passes can arrive in packets of several layers.
                foreach(var r in tc.Resolutions)foreach(var precinct in r.Precincts)foreach(var band in precinct.Bands)foreach(var block in band.Blocks)DecodeCodeBlock(block,band.Band,tc,body);
                if(tc.Style.Reversible)integer[c]=InverseTransformInt(tc); else decoded[c]=InverseTransformFloat(tc);
            }
            // The inverse component transform covers only the first three components, and only
            // when their sample buffers have equal lengths.
            if(part.Mct&&components.Length>=3) {
                if(components[0].Style.Reversible)
                {
                    var i0=integer[0]; var i1=integer[1]; var i2=integer[2];
                    if(i0!=null&&i1!=null&&i2!=null&&i0.Length==i1.Length&&i1.Length==i2.Length)
                    for(int i=0;i<i0.Length;i++)
                    {
                        // Reversible transform, with channel 1 holding B-G and channel 2 R-G. For
                        // example Y=100, U=-20 and V=40 give green 100-(20>>2) = 95, red 135 and
                        // blue 75.
                        int green=i0[i]-((i2[i]+i1[i])>>2);
                        int red=i2[i]+green; int blue=i1[i]+green;
                        i0[i]=red; i1[i]=green; i2[i]=blue;
                    }
                }
                else
                {
                    var i0=decoded[0]; var i1=decoded[1]; var i2=decoded[2];
                    if(i0!=null&&i1!=null&&i2!=null&&i0.Length==i1.Length&&i1.Length==i2.Length)
                    for(int i=0;i<i0.Length;i++)
                    {
                        float y=i0[i],cb=i1[i],cr=i2[i];
                        i0[i]=y+1.402f*cr;
                        i1[i]=y-0.34413f*cb-0.71414f*cr;
                        i2[i]=y+1.772f*cb;
                    }
                }
            }
            for(int c=0;c<components.Length;c++)
            {
                var tc=components[c]; var info=_components[c];
                int tw=tc.X1-tc.X0,th=tc.Y1-tc.Y0;
                // Unsigned samples are shifted up by 2^(P-1) and clamped to [0, 2^P-1]. Signed
                // samples are clamped to their signed range and then offset by -minSample, so
                // output is never negative: with P=8, a signed -128 is written as 0.
                int bias=info.Signed?0:1<<(info.Precision-1);
                int minSample=info.Signed?-(1<<(info.Precision-1)):0;
                int maxSample=info.Signed?(1<<(info.Precision-1))-1:(1<<info.Precision)-1;
                // dx and dy place the tile within the component buffer, measured from the
                // component origin.
                int dx=tc.X0-Ceil(_x0,info.XRsiz),dy=tc.Y0-Ceil(_y0,info.YRsiz),outputStride=outputWidth[c];
                for(int y=0;y<th;y++)
                {
                    long op=(long)(dy+y)*outputStride+dx;
                    for(int x=0;x<tw;x++)
                    {
                        int value=tc.Style.Reversible?integer[c][y*tw+x]:(int)Math.Round(decoded[c][y*tw+x]);
                        value=Math.Clamp(value+bias,minSample,maxSample);
                        output[c][op+x]=info.Signed?value-minSample:value;
                    }
                }
            }
        }
        private void BuildResolutions(TileComponent tc,ComponentInfo info,int tx0,int ty0)
        {
            // Resolution 0 holds only the LL band, and each higher resolution adds the three
            // detail bands of one decomposition level.
            var style=tc.Style; int levels=style.Levels;tc.Resolutions=new Resolution[levels+1];
            int subbandIndex=0;
            for(int rl=0;rl<=levels;rl++)
            {
                // Resolution rl lies on a grid 2^(levels-rl) times coarser than the tile
                // component.
                int shift=levels-rl; var r=new Resolution{X0=CeilShift(tc.X0,shift),Y0=CeilShift(tc.Y0,shift),X1=CeilShift(tc.X1,shift),Y1=CeilShift(tc.Y1,shift)};tc.Resolutions[rl]=r;
                // Subbands are numbered 0 for LL and then three per level, matching the order of
                // per-band quantization entries. The band level for resolution rl is levels-rl+1.
                if(rl==0)r.Bands.Add(MakeBand(tc,0,levels,subbandIndex++,info)); else {int level=levels-rl+1;for(int o=1;o<=3;o++)r.Bands.Add(MakeBand(tc,o,level,subbandIndex++,info));}
                int precw=style.PrecinctWidthExp[rl],prech=style.PrecinctHeightExp[rl];
                // Code-block exponents are capped by the precinct size, and detail bands live on a
                // grid half the size of the resolution, hence the exponent minus one for rl > 0.
                int cw=Math.Max(0,Math.Min(style.CodeBlockWidthExp,rl==0?precw:precw-1)),ch=Math.Max(0,Math.Min(style.CodeBlockHeightExp,rl==0?prech:prech-1));
                // Precincts are anchored at multiples of 2^precw. For example, X0=10, X1=100 and
                // precw=5 give CeilShift(100,5) - (10>>5) = 4 - 0 = 4 columns.
                int precinctsX=r.X1>r.X0?CeilShift(r.X1,precw)-(r.X0>>precw):0,precinctsY=r.Y1>r.Y0?CeilShift(r.Y1,prech)-(r.Y0>>prech):0;
                if((long)precinctsX*precinctsY>1048576)throw new PdfException("Too many JPEG 2000 precincts.");
                r.Precincts=new Precinct[precinctsX*precinctsY];
                for(int py=0;py<precinctsY;py++)for(int px=0;px<precinctsX;px++)
                {
                    var precinct=new Precinct(); int px0=Math.Max(r.X0,(r.X0>>precw)+px<<precw),py0=Math.Max(r.Y0,(r.Y0>>prech)+py<<prech),px1=Math.Min(r.X1,(r.X0>>precw)+px+1<<precw),py1=Math.Min(r.Y1,(r.Y0>>prech)+py+1<<prech);
                    int refX=((r.X0>>precw)+px)<<precw, refY=((r.Y0>>prech)+py)<<prech;
                    // RefX and RefY map the precinct's origin back to the reference grid for the
                    // position-ordered progressions; a precinct starting before the resolution
                    // origin uses the tile origin instead.
                    precinct.RefX=refX<r.X0?tx0:(int)Math.Min(int.MaxValue,((long)refX<<shift)*info.XRsiz);
                    precinct.RefY=refY<r.Y0?ty0:(int)Math.Min(int.MaxValue,((long)refY<<shift)*info.YRsiz);
                    foreach(var b in r.Bands)
                    {
                        int x0=rl==0?px0:CeilShift(px0,1),y0=rl==0?py0:CeilShift(py0,1),x1=rl==0?px1:CeilShift(px1,1),y1=rl==0?py1:CeilShift(py1,1);
                        // For detail bands, the precinct's bounds are shifted by the band's
                        // offset, halved with rounding up and clipped to the band.
                        if(rl>0){int xoffset=b.Orientation is 1 or 3?1:0,yoffset=b.Orientation is 2 or 3?1:0;x0=Math.Max(b.X0,Ceil(Math.Max(0,px0-xoffset),2));y0=Math.Max(b.Y0,Ceil(Math.Max(0,py0-yoffset),2));x1=Math.Min(b.X1,Ceil(Math.Max(0,px1-xoffset),2));y1=Math.Min(b.Y1,Ceil(Math.Max(0,py1-yoffset),2));}
                        else {x0=Math.Max(b.X0,x0);y0=Math.Max(b.Y0,y0);x1=Math.Min(b.X1,x1);y1=Math.Min(b.Y1,y1);}
                        // Code-blocks form a grid anchored at multiples of 2^cw inside each band,
                        // with edge blocks clipped to the precinct's part of the band.
                        int bw=x1>x0?CeilShift(x1,cw)-(x0>>cw):0,bh=y1>y0?CeilShift(y1,ch)-(y0>>ch):0;var blocks=new CodeBlock[bw*bh];
                        for(int y=0;y<bh;y++)for(int x=0;x<bw;x++){int cx=((x0>>cw)+x)<<cw,cy=((y0>>ch)+y)<<ch;blocks[y*bw+x]=new CodeBlock{X0=Math.Max(x0,cx),Y0=Math.Max(y0,cy),X1=Math.Min(x1,cx+(1<<cw)),Y1=Math.Min(y1,cy+(1<<ch))};}
                        // Every precinct band has its own inclusion and zero-bitplane tag trees,
                        // sized to its code-block grid.
                        precinct.Bands.Add(new PrecinctBand{Band=b,Blocks=blocks,Columns=bw,Rows=bh,Inclusion=new TagTree(bw,bh),ZeroBitplanes=new TagTree(bw,bh)});
                    }
                    r.Precincts[py*precinctsX+px]=precinct;
                }
            }
        }
        private Subband MakeBand(TileComponent tc,int orientation,int nb,int index,ComponentInfo info)
        {
            // The band bounds are ceil((edge - 2^(nb-1)*offset) / 2^nb), where the offset is 1
            // along an axis on which the band holds high-pass samples.
            int xo=orientation is 1 or 3?1:0,yo=orientation is 2 or 3?1:0;long den=nb>0?1L<<(nb-1):0;
            var b=new Subband{Orientation=orientation,Level=nb,X0=Ceil(Math.Max(0,tc.X0-den*xo),1L<<nb),Y0=Ceil(Math.Max(0,tc.Y0-den*yo),1L<<nb),X1=Ceil(Math.Max(0,tc.X1-den*xo),1L<<nb),Y1=Ceil(Math.Max(0,tc.Y1-den*yo),1L<<nb)};
            var q=tc.Quantization; int epsilon,mantissa;
            // Style 1 derives every band from one base pair, lowering the exponent by the number
            // of levels between this band and the lowest resolution; other styles take the band's
            // own entry, clamped to the last one present.
            if(q.Style==1){epsilon=(q.Exponent.Length==0?0:q.Exponent[0])-(tc.Style.Levels-nb);mantissa=q.Mantissa.Length==0?0:q.Mantissa[0];}
            else{int eq=Math.Min(index,Math.Max(0,q.Exponent.Length-1));epsilon=q.Exponent.Length==0?0:q.Exponent[eq];mantissa=q.Mantissa.Length==0?0:q.Mantissa[eq];}
            // The number of magnitude bit-planes in the band; DecodeCodeBlock subtracts the
            // block's zero bit-planes from it.
            b.MagnitudeBits=q.GuardBits+epsilon-1;
            int gainExponent=orientation switch{0=>0,3=>2,_=>1},bandExponent=info.Precision+gainExponent-epsilon;
            // Step size 2^(precision+gain-epsilon) * (1+mantissa/2048), where the gain is 0 for
            // LL, 1 for LH and HL, and 2 for HH. For example precision 8, HH and epsilon 9 give
            // 2^1 = 2, and mantissa 1024 gives 3. Style 0 uses step 1.
            b.Step=q.Style==0?1.0:Math.Pow(2,bandExponent)*(1+mantissa/2048.0);
            // Only one of Int or Float is allocated, matching the transform that
            // InverseTransformInt or InverseTransformFloat will read.
            int count=Math.Max(0,b.Width)*Math.Max(0,b.Height);PdfLimits.Current.CheckDecodedSize(count*4L);
            if(tc.Style.Reversible)b.Int=new int[count];else b.Float=new float[count];
            return b;
        }
        private IEnumerable<(int Layer,int Resolution,int Component,int Precinct)> Packets(TilePart part,TileComponent[] components,int tx0,int ty0)
        {
            int layers=part.Layers,maxRes=components.Max(c=>c.Resolutions.Length);
            // Without progression changes, one range covering all layers, resolutions and
            // components is used with the tile's own order.
            var changes=part.ProgressionChanges??[new ProgressionChange(0,0,layers,maxRes,components.Length,part.Progression)];
            var emitted=new HashSet<(int,int,int,int)>();
            foreach(var change in changes)
            {
                var layerEnd=Math.Min(change.LayerEnd,layers);
                var resStart=change.ResolutionStart;
                var resEnd=Math.Min(change.ResolutionEnd,maxRes);
                var compStart=change.ComponentStart;
                var compEnd=Math.Min(change.ComponentEnd,components.Length);
                foreach(var packet in Order(change.Order,components,layerEnd,resStart,resEnd,compStart,compEnd))
                    if(part.ProgressionChanges==null||emitted.Add(packet))yield return packet;
            }
            // After all change ranges, packets they did not cover are produced in the tile's
            // default order, so each packet appears once.
            if(part.ProgressionChanges!=null)foreach(var packet in Order(part.Progression,components,layers,0,maxRes,0,components.Length))if(emitted.Add(packet))yield return packet;
        }

        /// <summary>
        /// Order 0 nests layer, resolution, component and precinct; order 1 puts resolution
        /// outermost. Other codes sort precincts by reference-grid position: 2 by resolution then
        /// position, 3 by position then resolution, and anything else by component then position.
        /// </summary>
        private static IEnumerable<(int,int,int,int)> Order(int order,TileComponent[] components,int layers,int rs,int re,int cs,int ce)
        {
            switch(order)
            {
                case 0:for(int l=0;l<layers;l++)for(int r=rs;r<re;r++)for(int c=cs;c<ce;c++)if(r<components[c].Resolutions.Length)for(int p=0;p<components[c].Resolutions[r].Precincts.Length;p++)yield return(l,r,c,p);break;
                case 1:for(int r=rs;r<re;r++)for(int l=0;l<layers;l++)for(int c=cs;c<ce;c++)if(r<components[c].Resolutions.Length)for(int p=0;p<components[c].Resolutions[r].Precincts.Length;p++)yield return(l,r,c,p);break;
                default:
                    var keyed=new List<(int R,int C,int P,int X,int Y)>();
                    for(int c=cs;c<ce;c++)for(int r=rs;r<Math.Min(re,components[c].Resolutions.Length);r++)
                    {var res=components[c].Resolutions[r];var ps=res.Precincts;for(int p=0;p<ps.Length;p++)keyed.Add((r,c,p,ps[p].RefX,ps[p].RefY));}
                    var sorted=order switch{2=>(from e in keyed orderby e.R,e.Y,e.X,e.C select e),
                        3=>(from e in keyed orderby e.Y,e.X,e.C,e.R select e),
                        _ =>(from e in keyed orderby e.C,e.Y,e.X,e.R select e)};
                    // In position-sorted orders, all layers of a precinct are produced together
                    // before moving to the next precinct.
                    foreach(var e in sorted) for(int l=0;l<layers;l++)yield return(l,e.R,e.C,e.P);
                    break;
            }
        }

        /// <summary>
        /// Reads one packet header and then its body. All code-block lengths are read first; body
        /// bytes are taken afterwards in the same order, after any EPH marker.
        /// </summary>
        private void ReadPacket(PacketReader reader,Precinct precinct,int layer,CodingStyle style)
        {
            if(style.Sop)reader.SkipSop();
            reader.BeginHeader();var pending=new List<(CodeBlock,List<(Segment,int)>)>();
            // A leading 0 bit marks an empty packet that contributes nothing.
            if(reader.ReadBit()!=0)
            {
                foreach(var band in precinct.Bands)for(int y=0;y<band.Rows;y++)for(int x=0;x<band.Columns;x++)
                {
                    var block=band.Blocks[y*band.Columns+x];bool included;
                    // A block not yet included is tested through the inclusion tag tree with
                    // threshold layer+1; once included, a single bit says whether this packet adds
                    // passes.
                    bool first=!block.Included;if(first)included=band.Inclusion.Decode(reader,x,y,layer+1);else included=reader.ReadBit()!=0;
                    if(!included)continue;
                    if(first)
                    {
                        // The zero-bitplane count is resolved by raising the tag-tree threshold
                        // until the value is known, with a limit of 64 against runaway data.
                        int q=1;while(!band.ZeroBitplanes.Decode(reader,x,y,q))if(++q>64)throw new PdfException("Invalid JPEG 2000 packet header.");
                        block.ZeroBitplanes=band.ZeroBitplanes.Value(x,y);block.Included=true;
                    }
                    // Each 1 bit raises Lblock, the base number of bits in a segment length.
                    int passes=ReadPassCount(reader);while(reader.ReadBit()!=0)if(++block.Lblock>24)throw new PdfException("Invalid JPEG 2000 packet header.");
                    var added=new List<(Segment,int)>();int remaining=passes;
                    while(remaining>0)
                    {
                        // Passes go into the last segment until it holds its maximum, then into a
                        // new one.
                        var segment=block.Segments.Count>0&&block.Segments[^1].Passes<block.Segments[^1].MaxPasses?block.Segments[^1]:NewSegment(block,style.BlockStyle);
                        // The length field has Lblock + floor(log2 n) bits: Lblock 3 with 5 passes
                        // gives 5 bits.
                        int n=Math.Min(remaining,segment.MaxPasses-segment.Passes);var lengthBits=block.Lblock+FloorLog2(n);
                        int length=reader.ReadBits(lengthBits);segment.Passes+=n;block.Passes+=n;remaining-=n;added.Add((segment,length));
                    }
                    pending.Add((block,added));
                }
            }
            reader.EndHeader(style.Eph);
            // Chunks record offsets into the joined tile body, so one segment can be assembled
            // from several packets.
            foreach(var(_,added)in pending)foreach(var(segment,length)in added)segment.Chunks.Add((reader.TakeBody(length),length));
        }

        private static Segment NewSegment(CodeBlock block,int blockStyle)
        {
            int n=block.Segments.Count;
            // With termination after every pass, each segment holds one pass. With raw passes, the
            // first segment holds 10 passes and later ones alternate 2 and 1, for the raw
            // significance and refinement pair and the MQ-coded cleanup. Otherwise a single
            // segment takes every pass.
            int max=(blockStyle&4)!=0?1:(blockStyle&1)!=0?(n==0?10:n%2==1?2:1):int.MaxValue;
            var s=new Segment{MaxPasses=max};block.Segments.Add(s);return s;
        }

        private static int FloorLog2(int n)
        {
            // floor(log2 n) for n >= 1, for example 5 gives 2.
            int log=0;while((n>>=1)>0)log++;return log;
        }

        /// <summary>
        /// Prefix code for the number of new passes: 0 is 1, 10 is 2, 11 plus 2 bits below 3 gives
        /// 3-5, a further 5 bits below 31 gives 6-36, and otherwise 7 more bits give 37-164.
        /// </summary>
        private static int ReadPassCount(PacketReader reader)
        {
            if(reader.ReadBit()==0)return 1;
            if(reader.ReadBit()==0)return 2;
            int v=reader.ReadBits(2);if(v<3)return 3+v;
            v=reader.ReadBits(5);if(v<31)return 6+v;
            return 37+reader.ReadBits(7);
        }

        private static void DecodeCodeBlock(CodeBlock block,Subband band,TileComponent tc,byte[] body)
        {
            int w=block.X1-block.X0,h=block.Y1-block.Y0;
            if(w<=0||h<=0||block.Passes==0)return;
            // Bit-planes to decode are the band's magnitude bits plus the ROI shift minus the
            // block's zero bit-planes; counts outside 1..30 leave the block at zero.
            int planes=band.MagnitudeBits+tc.RoiShift-block.ZeroBitplanes;
            if(planes<=0||planes>30)return;
            var coder=new BlockCoder(w,h,band.Orientation,tc.Style.BlockStyle);
            coder.Decode(block,planes,body);
            int roi=tc.RoiShift;
            for(int y=0;y<h;y++)
            {
                // Blocks are written straight into their band's buffer, offset by the block's
                // position in the band.
                int row=(block.Y0-band.Y0+y)*band.Width+(block.X0-band.X0);
                for(int x=0;x<w;x++)
                {
                    int magnitude=coder.Magnitude(x,y);if(magnitude==0)continue;
                    // Magnitudes hold twice the value, so the test means a value of at least
                    // 2^roi; such samples are scaled back down by the ROI shift.
                    if(roi>0&&magnitude>=1<<(roi+1))magnitude>>=roi;
                    bool negative=coder.Negative(x,y);
                    // The doubled magnitude halves to an integer in the reversible path; in the
                    // float path it becomes the value times the step size, so a sample first found
                    // significant at plane 0 (magnitude 3) gives 1 or 1.5*step.
                    if(band.Int!=null){int value=magnitude>>1;band.Int[row+x]=negative?-value:value;}
                    else{float value=(float)(magnitude*band.Step/2);band.Float[row+x]=negative?-value:value;}
                }
            }
        }

        private static int[] InverseTransformInt(TileComponent tc)
        {
            // Reconstruction starts from the LL band of the lowest resolution and doubles detail
            // at each higher resolution.
            var lowest=tc.Resolutions[0];int width=lowest.X1-lowest.X0;int[] current=lowest.Bands[0].Int;
            for(int rl=1;rl<tc.Resolutions.Length;rl++)
            {
                var r=tc.Resolutions[rl];int w=r.X1-r.X0,h=r.Y1-r.Y0;
                var next=new int[(long)w*h];
                Interleave(next,w,h,r.X0,r.Y0,current,width,r.Bands[0].Int,r.Bands[0].Width,r.Bands[1].Int,r.Bands[1].Width,r.Bands[2].Int,r.Bands[2].Width);
                // The line buffer has 8 spare slots at each end so that Extend can write 4
                // mirrored samples on each side.
                var line=new int[Math.Max(w,h)+16];
                // Rows are lifted first and then columns, each using the resolution's absolute
                // origin to decide which positions are low-pass.
                for(int y=0;y<h;y++){Array.Copy(next,(long)y*w,line,8L,w);Lift53(line,8,w,r.X0);Array.Copy(line,8L,next,(long)y*w,w);}
                for(int x=0;x<w;x++){for(int y=0;y<h;y++)line[8+y]=next[(long)y*w+x];Lift53(line,8,h,r.Y0);for(int y=0;y<h;y++)next[(long)y*w+x]=line[8+y];}
                current=next;width=w;
            }
            return current;
        }

        private static float[] InverseTransformFloat(TileComponent tc)
        {
            // Same sequence as InverseTransformInt, using float buffers and 9/7 lifting.
            var lowest=tc.Resolutions[0];int width=lowest.X1-lowest.X0;float[] current=lowest.Bands[0].Float;
            for(int rl=1;rl<tc.Resolutions.Length;rl++)
            {
                var r=tc.Resolutions[rl];int w=r.X1-r.X0,h=r.Y1-r.Y0;
                var next=new float[(long)w*h];
                Interleave(next,w,h,r.X0,r.Y0,current,width,r.Bands[0].Float,r.Bands[0].Width,r.Bands[1].Float,r.Bands[1].Width,r.Bands[2].Float,r.Bands[2].Width);
                var line=new float[Math.Max(w,h)+16];
                for(int y=0;y<h;y++){Array.Copy(next,(long)y*w,line,8L,w);Lift97(line,8,w,r.X0);Array.Copy(line,8L,next,(long)y*w,w);}
                for(int x=0;x<w;x++){for(int y=0;y<h;y++)line[8+y]=next[(long)y*w+x];Lift97(line,8,h,r.Y0);for(int y=0;y<h;y++)next[(long)y*w+x]=line[8+y];}
                current=next;width=w;
            }
            return current;
        }

        /// <summary>
        /// Samples at even absolute coordinates come from low-pass bands and odd ones from
        /// high-pass bands. A band's first column is ceil(u0/2) for low-pass and floor(u0/2) for
        /// high-pass, which gives the band-relative index. Positions outside a source band keep
        /// their default zero.
        /// </summary>
        private static void Interleave<T>(T[] target,int w,int h,int u0,int v0,T[] ll,int llWidth,T[] hl,int hlWidth,T[] lh,int lhWidth,T[] hh,int hhWidth)
        {
            int lowX=(u0+1)/2,highX=u0/2,lowY=(v0+1)/2,highY=v0/2;
            for(int y=0;y<h;y++)
            {
                int v=v0+y;bool oddRow=(v&1)!=0;int row=oddRow?(v-1)/2-highY:v/2-lowY;
                for(int x=0;x<w;x++)
                {
                    int u=u0+x;bool oddColumn=(u&1)!=0;int column=oddColumn?(u-1)/2-highX:u/2-lowX;
                    T[] source;int stride;
                    if(!oddColumn&&!oddRow){source=ll;stride=llWidth;}
                    else if(oddColumn&&!oddRow){source=hl;stride=hlWidth;}
                    else if(!oddColumn){source=lh;stride=lhWidth;}
                    else{source=hh;stride=hhWidth;}
                    long index=(long)row*stride+column;
                    if(index>=0&&index<source.Length&&column<stride)target[(long)y*w+x]=source[index];
                }
            }
        }

        /// <summary>
        /// Mirrors 4 samples past each end of the n samples at offset, which is as far as Lift97's
        /// outermost step reads.
        /// </summary>
        private static void Extend<T>(T[] x,int offset,int n)
        {
            for(int i=1;i<=4;i++){x[offset-i]=x[offset+Mirror(-i,n)];x[offset+n-1+i]=x[offset+Mirror(n-1+i,n)];}
        }

        /// <summary>
        /// Whole-sample symmetric reflection with period 2(n-1). For n=4, index -1 maps to 1 and
        /// index 4 maps to 2; a single sample always maps to itself.
        /// </summary>
        private static int Mirror(int i,int n)
        {
            if(n==1)return 0;
            int period=2*(n-1);i%=period;if(i<0)i+=period;
            return i>=n?period-i:i;
        }

        private static void Lift53(int[] x,int offset,int n,int i0)
        {
            // A lone sample is left unchanged if it is low-pass and halved if it lies at an odd
            // position.
            if(n==1){if((i0&1)!=0)x[offset]/=2;return;}
            Extend(x,offset,n);int parity=i0&1;
            // Inverse 5/3: low-pass positions (same parity as the origin) are updated first,
            // including one position past each end so that the next step has valid neighbours, and
            // then the high-pass positions are predicted from them.
            for(int i=-1;i<n+1;i++)if(((i-parity)&1)==0)x[offset+i]-=(x[offset+i-1]+x[offset+i+1]+2)>>2;
            for(int i=0;i<n;i++)if(((i-parity)&1)!=0)x[offset+i]+=(x[offset+i-1]+x[offset+i+1])>>1;
        }

        private static void Lift97(float[] x,int offset,int n,int i0)
        {
            // A lone sample is left unchanged if it is low-pass and halved if it lies at an odd
            // position.
            if(n==1){if((i0&1)!=0)x[offset]/=2f;return;}
            Extend(x,offset,n);int parity=i0&1;
            // Undoes the forward scaling first, and each later step reaches one position less into
            // the extension.
            for(int i=-4;i<n+4;i++)x[offset+i]*=((i-parity)&1)==0?K:0.8128931f;
            for(int i=-3;i<n+3;i++)if(((i-parity)&1)==0)x[offset+i]-=Delta*(x[offset+i-1]+x[offset+i+1]);
            for(int i=-2;i<n+2;i++)if(((i-parity)&1)!=0)x[offset+i]-=Gamma*(x[offset+i-1]+x[offset+i+1]);
            for(int i=-1;i<n+1;i++)if(((i-parity)&1)==0)x[offset+i]-=Beta*(x[offset+i-1]+x[offset+i+1]);
            for(int i=0;i<n;i++)if(((i-parity)&1)!=0)x[offset+i]-=Alpha*(x[offset+i-1]+x[offset+i+1]);
        }

        /// <summary>
        /// A tile's state merged across all of its tile parts. Data holds ranges into the
        /// codestream buffer, and PackedHeaders holds PPT and PPM chunks in reading order.
        /// </summary>
        private sealed class TilePart
        {
            public int Tile;public List<(int Start,int End)>Data=[];public CodingStyle Style;
            public CodingStyle[] ComponentStyles;public Quantization Quantization;public Quantization[] ComponentQuantization;
            public List<(int Id,byte[] Data)>PackedHeaders=[];public int[] RoiShift;public int Progression,Layers;public bool Mct;
            public List<ProgressionChange> ProgressionChanges;public bool OwnProgressionChanges;
        }
        private sealed class Subband{public int Orientation,X0,Y0,X1,Y1;public int Level;public float[] Float;public int[] Int;public double Step;public int MagnitudeBits;public int Width=>X1-X0;public int Height=>Y1-Y0;}
        /// <summary>
        /// Lblock starts at 3 as the base length-field size, and Included turns on the first time
        /// the inclusion tag tree reports the block.
        /// </summary>
        private sealed class CodeBlock{public int X0,Y0,X1,Y1;public bool Included;public int ZeroBitplanes,Passes,Lblock=3;public List<Segment>Segments=[];}
        /// <summary>
        /// MaxPasses comes from NewSegment. Chunks are (offset, length) pairs into the joined tile
        /// body, which BlockCoder concatenates in order.
        /// </summary>
        private sealed class Segment{public int Passes,MaxPasses;public List<(int Start,int Length)>Chunks=[];}
        private sealed class PrecinctBand{public required Subband Band;public required CodeBlock[]Blocks;public int Columns,Rows;public required TagTree Inclusion,ZeroBitplanes;}
        private sealed class Precinct{public int RefX,RefY;public List<PrecinctBand>Bands=[];}
        private sealed class Resolution{public int X0,Y0,X1,Y1;public List<Subband>Bands=[];public Precinct[]Precincts=[];}
        private sealed class TileComponent{public int X0,Y0,X1,Y1;public required CodingStyle Style;public required Quantization Quantization;public int RoiShift;public Resolution[]Resolutions=[];}

        /// <summary>
        /// Reads packet header bits either from a separate header stream (PPM/PPT) or in-line from
        /// the body, using the body cursor in that case, and hands out body ranges.
        /// </summary>
        private sealed class PacketReader
        {
            private readonly byte[] _body,_headers;private int _bodyPosition,_headerPosition,_bitBuffer,_bitCount;private bool _lastWasFF;
            public PacketReader(byte[] body,byte[] headers){_body=body;_headers=headers;}
            /// <summary>
            /// With a separate header stream, the reader is at its end only when both streams are
            /// exhausted.
            /// </summary>
            public bool AtEnd=>_headers!=null?_headerPosition>=_headers.Length&&_bodyPosition>=_body.Length:_bodyPosition>=_body.Length;
            private byte[] HeaderData=>_headers??_body;
            private int HeaderPosition{get=>_headers!=null?_headerPosition:_bodyPosition;set{if(_headers==null)_bodyPosition=value;else _headerPosition=value;}}
            /// <summary>
            /// Skips a 6-byte SOP segment when one is present at the body cursor.
            /// </summary>
            public void SkipSop(){if(_bodyPosition+6<=_body.Length&&_body[_bodyPosition]==0xff&&_body[_bodyPosition+1]==0x91)_bodyPosition+=6;}
            public void BeginHeader(){_bitCount=0;_lastWasFF=false;}
            public int ReadBit()
            {
                // Bit stuffing: after a 0xff byte, the next byte yields only 7 bits. Reading past
                // the data gives zero bytes.
                if(_bitCount==0){var data=HeaderData;int pos=HeaderPosition;int b=pos<data.Length?data[pos]:0;HeaderPosition=pos+1;_bitCount=_lastWasFF?7:8;_bitBuffer=b;_lastWasFF=b==0xff;}
                _bitCount--;return (_bitBuffer>>_bitCount)&1;
            }
            public int ReadBits(int n){int v=0;for(int i=0;i<n;i++)v=(v<<1)|ReadBit();return v;}
            public void EndHeader(bool eph)
            {
                // A header ending on 0xff is followed by a stuffed byte, which is skipped. An EPH
                // marker is consumed only if it is actually present.
                if(_lastWasFF)HeaderPosition++;_bitCount=0;_lastWasFF=false;
                if(eph){var data=HeaderData;int pos=HeaderPosition;if(pos+1<data.Length&&data[pos]==0xff&&data[pos+1]==0x92)HeaderPosition=pos+2;}
            }
            /// <summary>
            /// Returns the body offset and advances the cursor, clipped to the body end; the caller
            /// keeps the requested length, and BlockCoder later clips it to the data available.
            /// </summary>
            public int TakeBody(int length)
            {
                if(length<0)throw new PdfException("Invalid JPEG 2000 packet header.");
                int start=_bodyPosition;_bodyPosition=Math.Min(_body.Length,_bodyPosition+length);return start;
            }
            public byte[] Body=>_body;
        }
        /// <summary>
        /// A quadtree of minimum values, built level by level from the code-block grid up to a 1x1
        /// root. _value is int.MaxValue until known, and _low is the lower bound established so
        /// far.
        /// </summary>
        private sealed class TagTree
        {
            private readonly int[][] _value,_low;private readonly int[] _width;
            public TagTree(int width,int height){var widths=new List<int>();var levels=new List<(int W,int H)>();do{levels.Add((width,height));widths.Add(width);width=(width+1)/2;height=(height+1)/2;}while(levels[^1].W>1||levels[^1].H>1);_value=levels.Select(l=>Enumerable.Repeat(int.MaxValue,Math.Max(1,l.W*l.H)).ToArray()).ToArray();_low=levels.Select(l=>new int[Math.Max(1,l.W*l.H)]).ToArray();_width=widths.ToArray();}
            public bool Decode(PacketReader reader,int x,int y,int threshold)
            {
                // Walks from the root down to the leaf, each node starting from at least its
                // parent's bound. While the bound is below the threshold and the value is unknown,
                // a 1 bit fixes the value at the bound and a 0 bit raises the bound. The result
                // tells whether the leaf's value is below the threshold.
                int low=0;for(int l=_value.Length-1;l>=0;l--){int i=(y>>l)*_width[l]+(x>>l);ref int stored=ref _low[l][i];ref int value=ref _value[l][i];if(low>stored)stored=low;else low=stored;while(low<threshold&&low<value){if(reader.ReadBit()!=0)value=low;else low++;}stored=low;}return _value[0][y*_width[0]+x]<threshold;
            }
            public int Value(int x,int y)=>_value[0][y*_width[0]+x];
        }

        /// <summary>
        /// Bit-plane decoder for one code-block. The significance map has a one-sample border, so
        /// neighbour reads at block edges return zero. _mag stores twice the reconstructed
        /// magnitude, that is the midpoint of the interval known so far.
        /// </summary>
        private sealed class BlockCoder
        {
            private const int Stride=2;
            private readonly int _w,_h,_orientation,_style,_stride;
            private readonly int[] _mag;
            private readonly byte[] _negative,_significant,_visited,_refined;
            private readonly byte[] _contexts=new byte[19];
            private MqDecoder _mq;
            private RawReader _raw;
            public BlockCoder(int w,int h,int orientation,int style){_w=w;_h=h;_orientation=orientation;_style=style;_stride=w+Stride;int area=_stride*(h+Stride);_mag=new int[w*h];_negative=new byte[w*h];_significant=new byte[area];_visited=new byte[w*h];_refined=new byte[w*h];ResetContexts();}
            public int Magnitude(int x,int y)=>_mag[y*_w+x];
            public bool Negative(int x,int y)=>_negative[y*_w+x]!=0;
            /// <summary>
            /// Clears all contexts and gives contexts 0, 17 and 18 their starting values; 17 is the
            /// run-length context and 18 the uniform context used by CleanupPass.
            /// </summary>
            private void ResetContexts(){Array.Clear(_contexts);_contexts[0]=8;_contexts[17]=3<<1;_contexts[18]=46<<1;}
            private int S(int x,int y)=>_significant[(y+1)*_stride+x+1];
            public void Decode(CodeBlock block,int planes,byte[] source)
            {
                // Decoding starts with a cleanup pass on the top plane. After it come
                // significance, refinement and cleanup on each lower plane, with plane lowered
                // after every cleanup.
                int pass=0,plane=planes-1,state=2;
                foreach(var segment in block.Segments)
                {
                    // Two spare zero bytes follow the segment data, giving the decoder room to
                    // read past its end.
                    int total=segment.Chunks.Sum(c=>c.Length);var bytes=new byte[total+2];int dst=0;
                    foreach(var(start,length)in segment.Chunks){Array.Copy(source,start,bytes,dst,Math.Max(0,Math.Min(length,source.Length-start)));dst+=length;}
                    // A segment is read raw only with raw passes enabled, after the first 10
                    // passes, and when it does not start with a cleanup pass.
                    bool raw=(_style&1)!=0&&pass>=10&&state!=2;
                    if(raw)_raw=new RawReader(bytes,0,total);else _mq=new MqDecoder(bytes,0,total);
                    for(int n=0;n<segment.Passes&&plane>=0;n++)
                    {
                        // With the reset flag, contexts return to their starting values before
                        // every pass after the first.
                        if((_style&2)!=0&&pass>0)ResetContexts();
                        if(state==0)SignificancePass(plane,raw);else if(state==1)RefinementPass(plane,raw);else CleanupPass(plane);
                        pass++;if(++state==3){state=0;plane--;}
                    }
                }
            }
            private int Neighbors(int x,int y,out int h,out int v,out int d)
            {
                // With vertically causal contexts, samples below the last row of each 4-row stripe
                // are ignored.
                bool vc=(_style&8)!=0&&(y&3)==3;h=S(x-1,y)+S(x+1,y);v=S(x,y-1)+(vc?0:S(x,y+1));
                d=S(x-1,y-1)+S(x+1,y-1)+(vc?0:S(x-1,y+1)+S(x+1,y+1));return h+v+d;
            }
            private int SignificanceContext(int x,int y)
            {
                int h,v,d;Neighbors(x,y,out h,out v,out d);
                // HL bands swap horizontal and vertical counts so that one table serves both HL
                // and LH.
                if(_orientation==1)(h,v)=(v,h);
                if(_orientation==3)
                {
                    // Diagonal-band table: the diagonal count is ranked first, and the horizontal
                    // plus vertical count refines it.
                    int hv=h+v;if(d>=3)return 8;if(d==2){if(hv<1)return 6;return 7;}if(d==1){if(hv<2)return hv==1?4:3;return 5;}if(hv<2)return hv==1?1:0;return 2;
                }
                // Contexts 0-8 come from the horizontal count first, then the vertical, then the
                // diagonal; for example, no significant neighbours gives context 0.
                if(h==2)return 8;if(h==1){if(v<1)return d<1?5:6;return 7;}if(v==2)return 4;if(v==1)return 3;if(d<2)return d==1?1:0;return 2;
            }
            /// <summary>
            /// A significant positive neighbour contributes 1, a negative one -1, and an
            /// insignificant or outside one 0.
            /// </summary>
            private int SignContribution(int x,int y)=>x<0||y<0||x>=_w||y>=_h||S(x,y)==0?0:_negative[y*_w+x]==0?1:-1;
            private int DecodeSign(int x,int y,bool raw)
            {
                if(raw)return _raw.Read();
                bool vc=(_style&8)!=0&&(y&3)==3;int h=Math.Clamp(SignContribution(x-1,y)+SignContribution(x+1,y),-1,1),v=Math.Clamp(SignContribution(x,y-1)+(vc?0:SignContribution(x,y+1)),-1,1);
                int context;int xor;
                // Clamped horizontal and vertical contributions select contexts 9-13 and an XOR
                // bit that flips the decoded sign; all-zero contributions give context 9 with no
                // flip.
                if(h==1){context=v==1?13:v==0?12:11;xor=0;}
                else if(h==0){context=v==0?9:10;xor=v==-1?1:0;}
                else{context=v==1?11:v==0?12:13;xor=1;}
                return _mq.Decode(_contexts,context)^xor;
            }
            private void BecomeSignificant(int x,int y,int plane,bool raw)
            {
                // A newly significant sample gets magnitude 3<<plane, twice the midpoint
                // 1.5*2^plane of the interval [2^plane, 2^(plane+1)).
                int negative=DecodeSign(x,y,raw);int index=y*_w+x;_negative[index]=(byte)negative;_mag[index]=3<<plane;_significant[(y+1)*_stride+x+1]=1;
            }
            private void SignificancePass(int plane,bool raw)
            {
                for(int y0=0;y0<_h;y0+=4)for(int x=0;x<_w;x++)for(int y=y0;y<Math.Min(y0+4,_h);y++)
                {
                    // Only insignificant samples with at least one significant neighbour are coded
                    // here; they are marked visited so that the refinement and cleanup passes of
                    // this plane skip them.
                    int i=y*_w+x;if(S(x,y)!=0||Neighbors(x,y,out _,out _,out _)==0)continue;
                    int bit=raw?_raw.Read():_mq.Decode(_contexts,SignificanceContext(x,y));_visited[i]=1;if(bit!=0)BecomeSignificant(x,y,plane,raw);
                }
            }
            private void RefinementPass(int plane,bool raw)
            {
                int add=1<<plane;
                for(int y0=0;y0<_h;y0+=4)for(int x=0;x<_w;x++)for(int y=y0;y<Math.Min(y0+4,_h);y++)
                {
                    // Refines samples that were significant before this plane's significance pass.
                    // Context 16 is used after a first refinement, otherwise 14 or 15 depending on
                    // whether any neighbour is significant. Each bit moves the midpoint up or down
                    // by 2^plane in doubled units.
                    int i=y*_w+x;if(S(x,y)==0||_visited[i]!=0)continue;
                    int bit;
                    if(raw)bit=_raw.Read();
                    else{int context=_refined[i]!=0?16:Neighbors(x,y,out _,out _,out _)==0?14:15;bit=_mq.Decode(_contexts,context);}
                    _mag[i]+=bit==0?-add:add;_refined[i]=1;
                }
            }
            private void CleanupPass(int plane)
            {
                for(int y0=0;y0<_h;y0+=4)for(int x=0;x<_w;x++)
                {
                    int start=y0;
                    // Run mode applies only to a full 4-sample column whose samples are all
                    // insignificant, unvisited and without significant neighbours. A run bit of 0
                    // leaves all four insignificant; otherwise two uniform bits give the first
                    // significant row (bits 1,0 select row y0+2), and coding continues below it.
                    if(y0+3<_h)
                    {
                        bool empty=true;
                        for(int k=0;k<4&&empty;k++){int i=(y0+k)*_w+x;empty=S(x,y0+k)==0&&_visited[i]==0&&Neighbors(x,y0+k,out _,out _,out _)==0;}
                        if(empty&&_mq.Decode(_contexts,17)==0)continue;
                        if(empty){int symbol=_mq.Decode(_contexts,18)<<1;symbol|=_mq.Decode(_contexts,18);start=y0+symbol;BecomeSignificant(x,start,plane,false);start++;}
                    }
                    for(int y=start;y<Math.Min(y0+4,_h);y++)
                    {
                        int i=y*_w+x;if(S(x,y)==0&&_visited[i]==0&&_mq.Decode(_contexts,SignificanceContext(x,y))!=0)BecomeSignificant(x,y,plane,false);
                    }
                }
                // Visited flags are cleared so that the next plane's significance pass starts
                // fresh.
                Array.Clear(_visited);
                // With segmentation symbols, four uniform-context decisions follow each cleanup
                // pass.
                if((_style&0x20)!=0)for(int i=0;i<4;i++)_mq.Decode(_contexts,18);
            }
            private sealed class RawReader
            {
                private readonly byte[] _d;private int _p,_bits,_count;private readonly int _end;
                public RawReader(byte[] d,int start,int end){_d=d;_p=start;_end=end;}
                /// <summary>
                /// Bit-stuffed raw reading: after a 0xff byte the next byte gives 7 bits, and past
                /// the end it supplies 0xff bytes.
                /// </summary>
                public int Read(){if(_count==0){bool last=_bits==0xff;_bits=_p<_end?_d[_p]:0xff;_p++;_count=last?7:8;}_count--;return (_bits>>_count)&1;}
            }
        }
    }
}
