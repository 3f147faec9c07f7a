using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace ZalbeTra.Words;

/// <summary>
/// Carries the relationships an element's r:* attributes name from one part to another, so a
/// copied picture, embedded object, chart, header or hyperlink still resolves where it lands.
/// </summary>
internal static class Relationships
{
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Rewrites every relationship id in root and its descendants to an id of dest; map holds the
    /// ids already carried (source id to destination id) and is filled as parts are copied. A part
    /// of another package is copied into dest's package with the parts it points to.
    /// </summary>
    public static void Copy(OpenXmlElement root, OpenXmlPart src, OpenXmlPart dest, Dictionary<string, string> map)
    {
        if (src == null || src == dest) return;
        foreach (var e in root.Descendants().Prepend(root))
            foreach (var a in e.GetAttributes().Where(a => a.NamespaceUri == RelNs && !string.IsNullOrEmpty(a.Value)))
            {
                if (!map.TryGetValue(a.Value!, out var id))
                {
                    id = CopyOne(a.Value!, src, dest);
                    if (id == null) continue;
                    map[a.Value!] = id;
                }
                e.SetAttribute(new OpenXmlAttribute(a.Prefix, a.LocalName, a.NamespaceUri, id));
            }
    }

    private static string CopyOne(string id, OpenXmlPart src, OpenXmlPart dest)
    {
        if (src.TryGetPartById(id, out var part))
        {
            if (dest.Parts.FirstOrDefault(p => p.OpenXmlPart == part) is { OpenXmlPart: not null } known)
                return known.RelationshipId;
            return dest.GetIdOfPart(dest.AddPart(part));
        }
        if (src.ExternalRelationships.FirstOrDefault(r => r.Id == id) is { } ext)
            return dest.AddExternalRelationship(ext.RelationshipType, ext.Uri).Id;
        if (src.HyperlinkRelationships.FirstOrDefault(r => r.Id == id) is { } link)
            return dest.AddHyperlinkRelationship(link.Uri, link.IsExternal).Id;
        return null;
    }
}
