using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Extracts JavaScript from a PDF document: document-level scripts (the /Names /JavaScript
    /// tree) and JavaScript actions, with their /Next chains, under the catalog's OpenAction and
    /// /AA, each page's /AA and each annotation's /A and /AA. A last walk over the whole object
    /// graph reports any other JavaScript action with the trigger "Unknown".
    ///
    /// The code is read as text only; it is never executed.
    /// </summary>
    public sealed class PdfJavaScriptDetector
    {
        private static readonly PdfName ActionTypeKey = PdfName.Get("S");
        private static readonly PdfName JavaScriptName = PdfName.Get("JavaScript");
        private static readonly PdfName CodeKey = PdfName.Get("JS");
        private static readonly PdfName NextKey = PdfName.Get("Next");
        private static readonly PdfName NamesKey = PdfName.Get("Names");
        private static readonly PdfName KidsKey = PdfName.Get("Kids");
        private static readonly PdfName OpenActionKey = PdfName.Get("OpenAction");
        private static readonly PdfName AdditionalActionsKey = PdfName.Get("AA");
        private static readonly PdfName ActionKey = PdfName.Get("A");

        private static readonly Regex EvalPattern = new Regex(@"\beval\s*\(");
        private static readonly Regex AtobPattern = new Regex(@"\batob\s*\(");

        private PdfJavaScriptDetector()
        {
        }

        /// <summary>
        /// Returns one finding per JavaScript action. An action reachable from several places is
        /// reported once, under the first trigger it is found by.
        /// </summary>
        public static List<PdfJavaScriptInfo> ExtractJavaScript(PdfDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var scripts = new List<PdfJavaScriptInfo>();
            var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
            var catalog = document.Catalog;

            if (catalog.Get(NamesKey) is PdfDictionary names &&
                names.Get(JavaScriptName) is PdfDictionary tree)
            {
                AddNameTree(tree, 0, scripts, seen);
            }

            AddAction(catalog.Get(OpenActionKey), "OpenAction", string.Empty, scripts, seen);
            AddAdditionalActions(catalog, "Document Additional Action", scripts, seen);

            foreach (PdfPage page in document.Pages)
            {
                AddAdditionalActions(page.Dictionary, "Page Additional Action", scripts, seen);

                foreach (PdfAnnotation annotation in page.Annotations)
                {
                    bool widget = annotation.Subtype == "Widget";

                    AddAction(annotation.Dictionary.Get(ActionKey),
                              widget ? "Form Field Action" : "Annotation Action",
                              string.Empty, scripts, seen);
                    AddAdditionalActions(annotation.Dictionary,
                                         widget ? "Form Field Additional Action" : "Annotation Additional Action",
                                         scripts, seen);
                }
            }

            AddUnlisted(document, scripts, seen);

            return scripts;
        }

        /// <summary>
        /// Each name-tree entry is a script whose key is reported as the event name. The depth
        /// limit and the seen set stop cyclic /Kids.
        /// </summary>
        private static void AddNameTree(PdfDictionary node, int depth, List<PdfJavaScriptInfo> scripts, HashSet<PdfObject> seen)
        {
            if (depth > 32 || !seen.Add(node))
            {
                return;
            }

            if (node.Get(NamesKey) is PdfArray entries)
            {
                for (int i = 0; i + 1 < entries.Count; i += 2)
                {
                    string name = entries[i].Resolve() is PdfString key ? key.Text : string.Empty;
                    AddAction(entries[i + 1], "Document-Level JavaScript", name, scripts, seen);
                }
            }

            if (node.Get(KidsKey) is PdfArray kids)
            {
                foreach (var kid in kids)
                {
                    if (kid.Resolve() is PdfDictionary child)
                    {
                        AddNameTree(child, depth + 1, scripts, seen);
                    }
                }
            }
        }

        /// <summary>
        /// Every entry of an /AA dictionary is an action whose key (for example WC or PO) names
        /// the event.
        /// </summary>
        private static void AddAdditionalActions(PdfDictionary owner, string trigger, List<PdfJavaScriptInfo> scripts, HashSet<PdfObject> seen)
        {
            if (owner.Get(AdditionalActionsKey) is PdfDictionary actions)
            {
                foreach (var pair in actions)
                {
                    AddAction(pair.Value, trigger, pair.Key.Value, scripts, seen);
                }
            }
        }

        /// <summary>
        /// Follows an action and its /Next chain (a single action or an array of them). A
        /// destination array given as an OpenAction holds no action and adds nothing.
        /// </summary>
        private static void AddAction(PdfObject action, string trigger, string eventName, List<PdfJavaScriptInfo> scripts, HashSet<PdfObject> seen)
        {
            var stack = new Stack<PdfObject>();

            if (action != null)
            {
                stack.Push(action);
            }

            while (stack.Count > 0)
            {
                var current = stack.Pop().Resolve();

                if (current is PdfArray array)
                {
                    // Pushed in reverse so the chain is reported in array order.
                    for (int i = array.Count - 1; i >= 0; i--)
                    {
                        stack.Push(array[i]);
                    }

                    continue;
                }

                if (current is not PdfDictionary dictionary || !seen.Add(dictionary))
                {
                    continue;
                }

                if (IsJavaScriptAction(dictionary))
                {
                    scripts.Add(Describe(dictionary, trigger, eventName));
                }

                if (dictionary.Get(NextKey) is PdfObject next)
                {
                    stack.Push(next);
                }
            }
        }

        /// <summary>
        /// Walks the whole graph with the Launch action walk, for JavaScript actions in places
        /// the passes above do not look (outlines, form fields without a widget, and so on).
        /// </summary>
        private static void AddUnlisted(PdfDocument document, List<PdfJavaScriptInfo> scripts, HashSet<PdfObject> seen)
        {
            PdfLaunchActionDetector.AnyDictionary(document, dictionary =>
            {
                if (IsJavaScriptAction(dictionary) && seen.Add(dictionary))
                {
                    scripts.Add(Describe(dictionary, "Unknown", string.Empty));
                }

                return false;
            });
        }

        private static bool IsJavaScriptAction(PdfDictionary dictionary)
        {
            return dictionary.Get(ActionTypeKey) is PdfName actionType &&
                   actionType.Equals(JavaScriptName);
        }

        /// <summary>
        /// Reads /JS, a text string or a stream. A missing or unreadable /JS gives a finding marked
        /// as failed, with the reason, instead of failing the scan.
        /// </summary>
        private static PdfJavaScriptInfo Describe(PdfDictionary action, string trigger, string eventName)
        {
            var info = new PdfJavaScriptInfo
            {
                Trigger = trigger,
                EventName = eventName
            };

            try
            {
                var code = action.Get(CodeKey);

                if (code is PdfStream stream)
                {
                    info.StorageType = "Stream";
                    info.Code = PdfString.DecodeText(stream.GetBytes());
                }
                else if (code is PdfString text)
                {
                    info.StorageType = "String";
                    info.Code = text.Text;
                }
                else
                {
                    info.ExtractionFailed = true;
                    info.ExtractionMessage = "The action has no /JS string or stream.";
                    return info;
                }
            }
            catch (Exception ex)
            {
                info.ExtractionFailed = true;
                info.ExtractionMessage = ex.Message;
                return info;
            }

            info.Length = info.Code.Length;
            info.Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.Code)));
            info.HasEval = EvalPattern.IsMatch(info.Code);
            info.HasAtob = AtobPattern.IsMatch(info.Code);

            return info;
        }
    }
}
