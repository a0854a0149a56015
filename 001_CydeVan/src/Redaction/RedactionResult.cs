namespace CydeVan.Redaction
{
    /// <summary>Summary of what a redaction run removed.</summary>
    public sealed class RedactionResult
    {
        /// <summary>
        /// Warnings from merged per-page results are appended here in page order; duplicates are
        /// kept.
        /// </summary>
        private readonly List<string> _warnings = [];

        /// <summary>Number of text glyphs removed from page content.</summary>
        public int GlyphsRemoved { get; internal set; }

        /// <summary>Number of images removed entirely.</summary>
        public int ImagesRemoved { get; internal set; }

        /// <summary>Number of images partially redacted (pixels blacked out).</summary>
        public int ImagesModified { get; internal set; }

        /// <summary>Number of vector paths removed.</summary>
        public int PathsRemoved { get; internal set; }

        /// <summary>Number of annotations removed.</summary>
        public int AnnotationsRemoved { get; internal set; }

        /// <summary>Non-fatal issues encountered (corrupt streams, unsupported features, ...).</summary>
        public IReadOnlyList<string> Warnings => _warnings;

        internal void AddWarning(string warning) => _warnings.Add(warning);

        /// <summary>
        /// Folds a per-page result into a document total. Counts are summed without overflow checks
        /// and warnings from the other result are copied after this one's.
        /// </summary>
        internal void Add(RedactionResult other)
        {
            GlyphsRemoved += other.GlyphsRemoved;
            ImagesRemoved += other.ImagesRemoved;
            ImagesModified += other.ImagesModified;
            PathsRemoved += other.PathsRemoved;
            AnnotationsRemoved += other.AnnotationsRemoved;
            _warnings.AddRange(other.Warnings);
        }

        /// <summary>
        /// Warnings are not included in the text, only the counts.
        /// </summary>
        public override string ToString() =>
            $"glyphs={GlyphsRemoved}, images removed={ImagesRemoved}, images modified={ImagesModified}, " +
            $"paths={PathsRemoved}, annotations={AnnotationsRemoved}";
    }
}
