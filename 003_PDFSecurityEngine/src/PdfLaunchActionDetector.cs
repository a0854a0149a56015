using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Detects Launch actions in a PDF document.
    ///
    /// This class does not render PDFs and does not execute any content.
    /// It only checks the parsed PDF object graph for a Launch action.
    /// </summary>
    public sealed class PdfLaunchActionDetector
    {
        /// <summary>
        /// Caps how many distinct objects are walked, so a huge or self-referencing object graph
        /// ends with an error instead of running on.
        /// </summary>
        private const int MaxVisitedObjects = 250000;

        private static readonly PdfName ActionTypeKey = PdfName.Get("S");
        private static readonly PdfName LaunchActionName = PdfName.Get("Launch");

        private PdfLaunchActionDetector()
        {
        }

        /// <summary>
        /// Determines whether a Launch action exists anywhere in the document's object graph.
        /// </summary>
        public static bool HasLaunchAction(PdfDocument document)
        {
            return AnyDictionary(document, dictionary =>
                dictionary.Get(ActionTypeKey) is PdfName actionType &&
                actionType.Equals(LaunchActionName));
        }

        /// <summary>
        /// Determines whether any dictionary in the document's object graph matches.
        /// </summary>
        internal static bool AnyDictionary(PdfDocument document, Func<PdfDictionary, bool> matches)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // The walk uses an explicit stack rather than recursion, so deeply nested objects
            // cannot overflow the call stack.
            var stack = new Stack<PdfObject>();
            // Reference equality means each object instance is walked once, which stops cycles,
            // while separate objects that merely compare equal are still both walked.
            var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);

            stack.Push(document.Catalog);

            while (stack.Count > 0)
            {
                var current = stack.Pop();

                if (current == null)
                {
                    continue;
                }

                // References are never added to visited. Only the object they resolve to is
                // tracked, so a target shared by many references is still walked once.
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

                // Going over the limit throws instead of returning false. A document too large to
                // check is never reported as free of what is looked for.
                if (visited.Count > MaxVisitedObjects)
                {
                    throw new InvalidDataException(
                        "The PDF object graph exceeds the preflight limit.");
                }

                if (current is PdfDictionary dictionary)
                {
                    // Returns on the first match found, and the rest of the graph is not
                    // walked.
                    if (matches(dictionary))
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
