/*
 * Parses XML bytes under restrictive reader settings and returns the decoded source text, an
 * indented element tree and, for three recognised electronic invoice formats only, an HTML
 * rendering from a stylesheet plus a compact HTML table. Read parses once, rewinds the same buffer
 * to decode the raw text, detects the format and then calls the renderers. Each stylesheet comes
 * from a local cache or a download, must match a fixed SHA-256, and is compiled at most once per
 * format into a shared cache. If loading or transforming fails with one of the listed exception
 * types, Official is null instead of Read throwing.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Collections.Concurrent;

namespace PdfStudioPro;

/// <summary>
/// Official and Compact are both null when InvoiceFormat finds no known format.
/// </summary>
sealed record StructuredXml(string Source,string Tree,string? Official,string? Compact) {
    /// <summary>
    /// 256 KiB cap, applied to both cached and downloaded stylesheets.
    /// </summary>
    const int MaxStyleBytes=262_144;
    const string StylesUrl="https://www.fatturapa.gov.it/export/documenti/fatturapa/v1.5/";
    /// <summary>
    /// With redirects off, a 3xx reply fails EnsureSuccessStatusCode instead of being followed to
    /// another location.
    /// </summary>
    static readonly HttpClient StylesClient=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(5)};
    /// <summary>
    /// Each code maps to a file name appended to StylesUrl and an uppercase hex SHA-256, which
    /// matches Convert.ToHexString output exactly.
    /// </summary>
    static readonly IReadOnlyDictionary<string,(string File,string Sha)> Styles=new Dictionary<string,(string,string)>{
        ["FPA12"]=("Foglio_di_stile_fatturaPA_v1.2.4.xsl","802B6C9E5D37F2BC1B0B2B7DC5CA5F22363239CBBA49604B36A439E565B402E3"),
        ["FPR12"]=("Foglio_di_stile_fattura_ordinaria_ver1.2.4.xsl","7B0EE0A88FDDEA01DCBD9B042C13FCCF4F2D35C8980BDBFED80938914248B9F8"),
        ["FSM10"]=("Foglio_di_stile_VFSM10_v1.0.3.xsl","3108F40BD7B5AD195B295B88368BD9A2C726C217E13C2EA225D69A78A0291C6C")
    };
    /// <summary>
    /// A load that throws stores nothing, so a later call retries the fetch.
    /// </summary>
    static readonly ConcurrentDictionary<string,XslCompiledTransform> CompiledStyles=new();
    /// <summary>
    /// Lets Encoding.GetEncoding resolve legacy code pages named in an XML declaration.
    /// </summary>
    static StructuredXml(){Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);}
    internal static StructuredXml Read(byte[] data){
        using var memory=new MemoryStream(data,false);
        using var reader=XmlReader.Create(memory,SafeSettings());
        // Rewinding is required because the parser has consumed the stream; the StreamReader's
        // final argument lets a byte order mark override the chosen encoding.
        var document=XDocument.Load(reader,LoadOptions.PreserveWhitespace);memory.Position=0;
        using var text=new StreamReader(memory,SourceEncoding(data,document.Declaration?.Encoding),true);
        var raw=text.ReadToEnd();var root=document.Root!;var format=InvoiceFormat(root);
        return new(raw,MakeTree(root),format is null?null:TryRenderOfficial(document,format),format is null?null:RenderCompact(root));
    }
    // DTDs, external resources and oversized documents are rejected.
    static XmlReaderSettings SafeSettings()=>new(){DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=24L*1024*1024};
    /// <summary>
    /// Recognises BOM-less UTF-32 and UTF-16 from where the zero bytes sit around the leading
    /// '&lt;'. UTF-32 LE (3C 00 00 00) also begins with 3C 00, so the UTF-32 checks must come
    /// before the UTF-16 ones.
    /// </summary>
    static Encoding SourceEncoding(byte[] data,string? declaration){
        if(data.AsSpan().StartsWith(new byte[]{0,0,0,0x3c}))return new UTF32Encoding(bigEndian:true,byteOrderMark:false);
        if(data.AsSpan().StartsWith(new byte[]{0x3c,0,0,0}))return Encoding.UTF32;
        if(data.AsSpan().StartsWith(new byte[]{0,0x3c}))return Encoding.BigEndianUnicode;
        if(data.AsSpan().StartsWith(new byte[]{0x3c,0}))return Encoding.Unicode;
        return declaration is null?Encoding.UTF8:Encoding.GetEncoding(declaration);
    }
    /// <summary>
    /// Takes the version from the root's versione attribute, falling back to the first
    /// FormatoTrasmissione text. Root name, namespace and version must all match, so FPR12 under
    /// the v1.0 namespace returns null.
    /// </summary>
    static string? InvoiceFormat(XElement root){
        var version=(string?)root.Attribute("versione")
            ?? root.Descendants().FirstOrDefault(e=>e.Name.LocalName=="FormatoTrasmissione")?.Value.Trim();
        return (root.Name.LocalName,root.Name.NamespaceName,version) switch{
            ("FatturaElettronica","http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2","FPA12")=>version,
            ("FatturaElettronica","http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2","FPR12")=>version,
            ("FatturaElettronicaSemplificata","http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.0","FSM10")=>version,
            _=>null
        };
    }
    static XslCompiledTransform LoadStyle(string format){
        using var memory=new MemoryStream(LoadStyleBytes(format),false);using var reader=XmlReader.Create(memory,SafeSettings());
        var transform=new XslCompiledTransform();transform.Load(reader,XsltSettings.Default,stylesheetResolver:null);return transform;
    }
    /// <summary>
    /// Tries the cache first and downloads only if the cached file is absent, too large, unreadable
    /// or has the wrong hash.
    /// </summary>
    static byte[] LoadStyleBytes(string format){
        var (file,sha)=Styles[format];
        var directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RG-Tech","PdfStudioPro","FatturaPaStyles");
        var local=Path.Combine(directory,file);
        try{if(File.Exists(local)&&new FileInfo(local).Length<=MaxStyleBytes){
            var cached=File.ReadAllBytes(local);if(Convert.ToHexString(SHA256.HashData(cached))==sha)return cached;
        }}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var request=new HttpRequestMessage(HttpMethod.Get,StylesUrl+file);
        using var response=StylesClient.Send(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
        response.EnsureSuccessStatusCode();
        // The stream is the integrity boundary; missing length metadata must not bypass the size/hash checks.
        using var stream=response.Content.ReadAsStream(timeout.Token);
        // The extra byte makes an oversized body readable as MaxStyleBytes+1, which the check
        // below then rejects.
        var transferred=new byte[MaxStyleBytes+1];
        // With throwOnEndOfStream false, a short body returns its actual length, e.g. 90,000 for a
        // 90,000-byte file.
        var length=stream.ReadAtLeastAsync(transferred,transferred.Length,throwOnEndOfStream:false,timeout.Token).AsTask().GetAwaiter().GetResult();
        if(length>MaxStyleBytes||Convert.ToHexString(SHA256.HashData(transferred.AsSpan(0,length)))!=sha)throw new InvalidDataException("Impronta del foglio FatturaPA non corrispondente.");
        var data=transferred[..length];
        // Cache write failures are ignored; the verified bytes are still returned.
        try{Directory.CreateDirectory(directory);File.WriteAllBytes(local,data);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}
        return data;
    }
    /// <summary>
    /// Exception types not in the filter propagate to Read.
    /// </summary>
    static string? TryRenderOfficial(XDocument xml,string format){
        try{
            using var output=new StringWriter();using var reader=xml.CreateReader();
            var transform=CompiledStyles.GetOrAdd(format,LoadStyle);
            // Disposing the writer before ToString flushes any buffered output into the
            // StringWriter.
            using(var writer=XmlWriter.Create(output,transform.OutputSettings))transform.Transform(reader,arguments:null,results:writer,documentResolver:null);
            return output.ToString();
        }catch(Exception ex)when(ex is IOException or InvalidDataException or HttpRequestException or OperationCanceledException or XmlException or XsltException){
            return null;
        }
    }
    /// <summary>
    /// Depth-first walk on an explicit stack, so deep nesting cannot overflow the call stack. The
    /// walk stops once the text exceeds 3,000,000 characters.
    /// </summary>
    static string MakeTree(XElement root){
        var builder=new StringBuilder();
        var stack=new Stack<(XElement Element,int Depth)>();stack.Push((root,0));
        while(stack.TryPop(out var item)&&builder.Length<3_000_000){
            var (element,depth)=item;
            // Indent is capped at 60 levels, i.e. 120 spaces.
            builder.Append(' ',Math.Min(depth,60)*2).Append(element.Name.LocalName);
            foreach(var attribute in element.Attributes().Where(a=>!a.IsNamespaceDeclaration))
                builder.Append("  @").Append(attribute.Name.LocalName).Append('=').Append(ShortValue(attribute.Value));
            // Only leaf elements show their text; elements with child elements show none.
            if(!element.HasElements)builder.Append("   ").Append(ShortValue(element.Value));
            builder.AppendLine();
            // Push the children in reverse so they are emitted in document order.
            foreach(var child in element.Elements().Reverse())stack.Push((child,depth+1));
        }
        // Nodes left on the stack mean output was cut short, so a notice is appended.
        if(stack.Count>0)builder.AppendLine(UiText.Get("Vista ad albero abbreviata. Il sorgente contiene il documento completo."));
        return builder.ToString();
    }
    /// <summary>
    /// A 600-character value becomes its first 500 characters plus an ellipsis.
    /// </summary>
    static string ShortValue(string value)=>value.Length<=500?value:value[..500]+"…";
    /// <summary>
    /// Each child of the root's header and body elements becomes an h2 section whose table lists
    /// every non-blank leaf beneath it.
    /// </summary>
    static string RenderCompact(XElement root){
        var html=new StringBuilder("<!doctype html><meta charset='utf-8'><style>body{font:15px Segoe UI,sans-serif;margin:32px;color:#18343a}h1{font-size:27px}h2{font-size:19px;color:#08796e;margin:20px 0 7px}table{border-collapse:collapse;width:100%}td{border-bottom:1px solid #d6e5e1;padding:5px 8px;overflow-wrap:anywhere}td:first-child{width:35%;font-weight:600}</style><h1>");
        html.Append(WebUtility.HtmlEncode(UiText.Get("Fattura elettronica"))).Append("</h1>");
        foreach(var group in root.Elements().Where(e=>e.Name.LocalName is "FatturaElettronicaHeader" or "FatturaElettronicaBody"))
            foreach(var section in group.Elements()){
                html.Append("<h2>").Append(WebUtility.HtmlEncode(section.Name.LocalName)).Append("</h2><table>");
                // DescendantsAndSelf lets a section that is itself a leaf produce a row.
                foreach(var element in section.DescendantsAndSelf().Where(e=>!e.HasElements&&!string.IsNullOrWhiteSpace(e.Value))){
                    if(element.Name.LocalName=="Attachment")continue;
                    // The label is the path below the section. For example, IdPaese inside
                    // IdTrasmittente inside section DatiTrasmissione yields "IdTrasmittente /
                    // IdPaese". The group check ends the path when the element is the section
                    // itself.
                    var label=string.Join(" / ",element.Ancestors()
                        .TakeWhile(a=>a!=section&&a!=group)
                        .Reverse()
                        .Select(a=>a.Name.LocalName)
                        .Append(element.Name.LocalName));
                    // Labels and values are HTML-encoded, so document text cannot inject markup.
                    html.Append("<tr><td>").Append(WebUtility.HtmlEncode(label)).Append("</td><td>").Append(WebUtility.HtmlEncode(element.Value)).Append("</td></tr>");
                }
                html.Append("</table>");
            }
        return html.ToString();
    }
}
