/*
 * Walks the PDF object graph depth-first from the catalog with an explicit stack and collects the
 * target of every URI action into a list. References are resolved as they are popped, and each
 * non-reference object is visited once, by reference identity. Passing the limit throws, so no
 * partial list is ever returned. CountUris runs the same full walk again.
 */
using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Detects URI actions in a PDF document.
    ///
    /// - Does not render the PDF
    /// - Does not execute JavaScript
    /// - Does not follow any URLs
    /// - Finds URI actions and reports them to the user
    /// </summary>
    public sealed class PdfUriDetector
    {
        /// <summary>
        /// Counts distinct non-reference objects visited; the 250,001st one makes the walk throw.
        /// </summary>
        private const int MaxVisitedObjects = 250000;

        private static readonly PdfName ActionTypeKey = PdfName.Get("S");
        private static readonly PdfName UriActionName = PdfName.Get("URI");
        /// <summary>
        /// Holds the same name as UriActionName, because "URI" is both the S value that marks the
        /// action and the key that holds its target.
        /// </summary>
        private static readonly PdfName UriKey = PdfName.Get("URI");

        private PdfUriDetector()
        {
        }

        /// <summary>
        /// Extracts URI actions from a PDF document.
        /// </summary>
        public static List<PdfUrlInfo> ExtractUris(PdfDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var stack = new Stack<PdfObject>();
            var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
            var urls = new List<PdfUrlInfo>();

            // Only objects reachable from the catalog are examined.
            stack.Push(document.Catalog);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                if (current == null)
                {
                    continue;
                }

                // References are never added to visited; only their resolved target is pushed. Two
                // references to one object therefore produce a single visit, and a reference that
                // resolves to null is dropped.
                if (current is PdfReference reference)
                {
                    var resolved = reference.Resolve();

                    if (resolved != null)
                    {
                        stack.Push(resolved);
                    }

                    continue;
                }

                // Identity comparison stops cyclic graphs, such as a page pointing back to its
                // parent, from looping forever.
                if (!visited.Add(current))
                {
                    continue;
                }

                if (visited.Count > MaxVisitedObjects)
                {
                    throw new InvalidDataException(
                        "The PDF object graph exceeds the preflight limit.");
                }

                if (current is PdfDictionary dictionary)
                {
                    var actionType = dictionary.Get(ActionTypeKey);

                    if (actionType is PdfName actionName &&
                        actionName.Equals(UriActionName))
                    {
                        if (dictionary.Get(UriKey) is PdfString uriString)
                        {
                            var uri = uriString.Text;

                            if (!string.IsNullOrWhiteSpace(uri))
                            {
                                urls.Add(new PdfUrlInfo
                                {
                                    Url = uri.Trim(),
                                    SourceType = "URI Action",
                                    Action = "URI"
                                });
                            }
                        }
                    }

                    // Children are pushed even after a match, so nested actions are found too;
                    // LIFO order means results are not in file order.
                    foreach (var pair in dictionary)
                    {
                        if (pair.Value != null)
                        {
                            stack.Push(pair.Value);
                        }
                    }

                    continue;
                }

                if (current is PdfArray array)
                {
                    foreach (var item in array)
                    {
                        if (item != null)
                        {
                            stack.Push(item);
                        }
                    }
                }
            }

            return urls;
        }

        /// <summary>
        /// Returns the number of URI actions found.
        /// </summary>
        public static int CountUris(PdfDocument document)
        {
            // Repeats the whole traversal; Scan uses the returned list's Count instead.
            return ExtractUris(document).Count;
        }
    }
}
