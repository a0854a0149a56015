/*
 * Puts a resource object into one category subdictionary of a resource dictionary and returns the
 * name it is stored under. A reference already present is found again and keeps its name.
 * Otherwise the first unused name of prefix plus counter is taken.
 */
using CydeVan.Objects;

namespace CydeVan.Graphics;

internal static class ResourceHelper
{
    public static PdfName Add(PdfDictionary resources, PdfName category, PdfObject resource, string prefix)
    {
        PdfDictionary? dict = resources.GetDictionary(category);
        if (dict == null || resources[category] is PdfReference)
        {
            // A subdictionary reached through a reference is replaced by a copy held directly, so
            // new entries go into the copy.
            dict = dict != null ? (PdfDictionary)dict.Clone() : new PdfDictionary();
            resources[category] = dict;
        }

        if (resource is PdfReference reference)
        {
            foreach ((PdfName key, PdfObject value) in dict)
            {
                if (value is PdfReference existing && existing.Equals(reference))
                {
                    return key;
                }
            }
        }

        int i = 1;
        while (true)
        {
            // With prefix "F", the names F1, F2 and so on are tried in order.
            PdfName name = PdfName.Get(prefix + i);
            if (!dict.ContainsKey(name))
            {
                dict[name] = resource;
                return name;
            }
            i++;
        }
    }
}
