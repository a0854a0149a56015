using System.Text;
using System.Xml.Linq;
using CydeVan.Objects;

namespace CydeVan.Forms;

/// <summary>
/// The XFA part of a form (/AcroForm /XFA): its XDP packets (template, datasets, config, ...),
/// stored either as one stream or as an array of name/stream pairs.
/// </summary>
public sealed class XfaForm {
    private static readonly PdfName XfaKey = PdfName.Get("XFA");
    private readonly PdfAcroForm _form;

    internal XfaForm(PdfAcroForm form) => _form = form;

    /// <summary>Whether the form carries XFA.</summary>
    public bool Exists => _form.Dictionary.Get(XfaKey) is PdfStream or PdfArray;

    /// <summary>The names of the packets in document order.</summary>
    public IReadOnlyList<string> PacketNames => ReadPackets().Select(p => p.Name).ToList();

    /// <summary>The XML text of a packet, or null when there is none of that name.</summary>
    public string? GetPacket(string name) {
        foreach ((string packet, string xml) in ReadPackets())
            if (packet == name) return xml;
        return null;
    }

    /// <summary>Replaces the packet of that name, or adds it before the closing postamble.</summary>
    public void SetPacket(string name, string xml) {
        switch (_form.Dictionary.Get(XfaKey)) {
            case PdfArray array:
                for (int i = 0; i + 1 < array.Count; i += 2) {
                    if (array.Get(i) is PdfString s && s.Text == name && array.Get(i + 1) is PdfStream stream) {
                        stream.SetBytes(Encoding.UTF8.GetBytes(xml));
                        return;
                    }
                }
                int at = array.Count;
                if (at >= 2 && array.Get(at - 2) is PdfString { Text: "postamble" }) at -= 2;
                array.Insert(at, new PdfString(name));
                array.Insert(at + 1, _form.Document.AddObject(new PdfStream(Encoding.UTF8.GetBytes(xml))));
                break;
            case PdfStream single:
                XDocument xdp = XDocument.Parse(Encoding.UTF8.GetString(single.GetBytes()));
                XElement packet = XElement.Parse(xml);
                XElement? old = xdp.Root!.Elements().FirstOrDefault(e => e.Name.LocalName == name);
                if (old is null) xdp.Root.Add(packet);
                else old.ReplaceWith(packet);
                single.SetBytes(Encoding.UTF8.GetBytes(xdp.ToString(SaveOptions.DisableFormatting)));
                break;
            default:
                throw new PdfException("The form has no XFA.");
        }
    }

    /// <summary>Removes the XFA so that viewers use the AcroForm fields.</summary>
    public void Remove() => _form.Dictionary.Remove(XfaKey);

    private List<(string Name, string Xml)> ReadPackets() {
        var packets = new List<(string Name, string Xml)>();
        switch (_form.Dictionary.Get(XfaKey)) {
            case PdfArray array:
                for (int i = 0; i + 1 < array.Count; i += 2)
                    if (array.Get(i) is PdfString name && array.Get(i + 1) is PdfStream stream)
                        packets.Add((name.Text, Encoding.UTF8.GetString(stream.GetBytes())));
                break;
            case PdfStream single:
                XDocument xdp = XDocument.Parse(Encoding.UTF8.GetString(single.GetBytes()));
                foreach (XElement element in xdp.Root!.Elements())
                    packets.Add((element.Name.LocalName, element.ToString(SaveOptions.DisableFormatting)));
                break;
        }
        return packets;
    }
}
