using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Detects Additional Actions (/AA) in a PDF document: actions triggered by document, page,
    /// annotation or form field events.
    ///
    /// This class does not render PDFs and does not execute any content.
    /// </summary>
    public sealed class PdfAdditionalActionDetector
    {
        /// <summary>
        /// This is the same cap as the Launch action walk. Going over it throws instead of
        /// returning false.
        /// </summary>
        private const int MaxVisitedObjects = 250000;

        private static readonly PdfName AdditionalActionsKey = PdfName.Get("AA");

        private PdfAdditionalActionDetector()
        {
        }

        /// <summary>
        /// Determines whether any dictionary reachable from the catalog carries a non-null /AA
        /// entry.
        /// </summary>
        public static bool HasAdditionalActions(PdfDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var stack = new Stack<PdfObject>();
            // Reference equality means each object instance is walked once, which stops cycles.
            var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);

            stack.Push(document.Catalog);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                if (current == null)
                {
                    continue;
                }

                if (current is PdfReference reference)
                {
                    var resolved = reference.Resolve();

                    if (resolved != null)
                    {
                        stack.Push(resolved);
                    }

                    continue;
                }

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
                    if (dictionary.Get(AdditionalActionsKey) != null)
                    {
                        return true;
                    }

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

            return false;
        }
    }
}
