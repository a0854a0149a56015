/*
 * Shapes a run of Indic-script code points for one font. It normalizes the text by adding dotted
 * circles before disallowed vowel sequences, decomposing, ordering marks and recomposing, then
 * cuts the glyphs into syllables by matching one category letter per glyph against regular
 * expressions. Each syllable is reordered around its base consonant before and after the GSUB
 * features run. Shape fixes the order: Normalize, FindSyllables, locl and ccmp, InitialReordering,
 * each basic feature, FinalReordering per syllable, then the presentation features.
 * InitialReordering writes positions and feature mask bits on each ShapingGlyph that the lookups
 * and FinalReordering read, and the Syllable value from FindSyllables groups glyphs for both
 * passes. Shapers are cached per font and script, and each caches consonant positions and lookup
 * lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CydeVan.Fonts;
using CydeVan.Fonts.TrueType;

namespace CydeVan.Text.Shaping;

/// <summary>
/// OpenType Layout shaper for the nine major Indic scripts (after hb-ot-shaper-indic.cc),
/// covering the old and new script tags and the implicit, explicit and logical reph modes.
/// </summary>
internal sealed class IndicShaper
{
    /// <summary>
    /// Syllable types. Each of the first five equals the index of its pattern in SyllablePatterns,
    /// and FindSyllables stores the type in the low four bits of ShapingGlyph.Syllable, which is
    /// read back with "&amp; 15".
    /// </summary>
    private const int ConsonantSyllable = 0;
    private const int VowelSyllable = 1;
    private const int StandaloneCluster = 2;
    private const int SymbolCluster = 3;
    private const int BrokenCluster = 4;
    /// <summary>
    /// Given to any glyph where no pattern matches, including each glyph whose category letter is
    /// 'x'. Such a syllable holds one glyph and is skipped by InitialReordering.
    /// </summary>
    private const int NonIndicCluster = 5;

    private readonly TrueTypeFont _font;
    private readonly UnicodeScript _script;
    private readonly Config _config;
    // True when the face uses the script's old tag or has no matching script.
    private readonly bool _oldSpec;
    /// <summary>
    /// The GSUB script tags used for every lookup collection: the new tag, the old tag, or an empty
    /// array when the face has neither.
    /// </summary>
    private readonly string[] _gsubTags;

    /// <summary>
    /// Lookup indices of the features used in the substitution tests made through Would; an empty
    /// array makes every such test false.
    /// </summary>
    private readonly int[] _rphf, _pref, _blwf, _pstf, _vatu;
    /// <summary>
    /// Whether GSUB has rphf or pref under the chosen tags; without them reph detection and pref
    /// marking are skipped.
    /// </summary>
    private readonly bool _hasRphf, _hasPref;
    /// <summary>
    /// Passed to WouldSubstitute in every test made through Would.
    /// </summary>
    private readonly bool _zeroContext;
    /// <summary>
    /// Glyph id of the script's virama, or zero when the cmap lacks it, which turns off the
    /// consonant position tests and the halant restoring in FinalReordering.
    /// </summary>
    private readonly int _viramaGlyph;
    /// <summary>GPOS script tags in preference order.</summary>
    public string[] GposTags { get; }
    /// <summary>
    /// Keyed by consonant glyph id and filled lazily by ConsonantPosition; valid for the lifetime
    /// of the shaper because the font and tags are fixed.
    /// </summary>
    private readonly ConcurrentDictionary<int, IndicPosition> _consonantPositions = new();
    /// <summary>Lookup lists per feature set, cached per shaper.</summary>
    private readonly ConcurrentDictionary<string, List<(int Lookup, string Feature)>> _stages = new(StringComparer.Ordinal);

    /// <summary>
    /// Per-script settings: the virama code point, where the reph is moved, how a reph is
    /// recognized, whether pre-base glyphs may also take blwf (used only in new spec), and the new
    /// and old script tags.
    /// </summary>
    private sealed record Config(
        int Virama,
        RephPosition RephPosition,
        RephMode RephMode,
        bool BlwfPreAndPost,
        string NewTag,
        string OldTag);

    private enum RephMode { Implicit, Explicit, LogicalRepha }
    private enum RephPosition { AfterMain, BeforeSub, AfterSub, BeforePost, AfterPost }

    // Category bit sets for consonant-like and joiner glyphs.
    private const uint ConsonantFlags =
        (1u << (int)IndicCategory.C) | (1u << (int)IndicCategory.V) | (1u << (int)IndicCategory.Placeholder) | (1u << (int)IndicCategory.DottedCircle) |
        (1u << (int)IndicCategory.Ra) | (1u << (int)IndicCategory.CM) | (1u << (int)IndicCategory.CS);
    /// <summary>
    /// Because IsOneOf rejects ligated glyphs, a ligature never counts as a consonant or joiner,
    /// whatever category it still carries.
    /// </summary>
    private const uint JoinerFlags = (1u << (int)IndicCategory.ZWNJ) | (1u << (int)IndicCategory.ZWJ);

    // Feature mask bits set during reordering.
    private const uint InitMask = 16u;
    /// <summary>
    /// Feature bits sit above the default bit 1 that CreateGlyphs sets on every glyph.
    /// ReorderSyllable ORs them into Mask, and FinalReordering reads PrefMask back to find the pref
    /// glyph.
    /// </summary>
    private const uint RphfMask = 32u;
    private const uint PrefMask = 64u;
    private const uint BlwfMask = 128u;
    private const uint AbvfMask = 256u;
    private const uint HalfMask = 512u;
    private const uint PstfMask = 1024u;

    /// <summary>
    /// The weak table keeps a font's shaper dictionary only as long as the font object itself is
    /// reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<TrueTypeFont, ConcurrentDictionary<UnicodeScript, IndicShaper>> Cache = new();
    /// <summary>
    /// Applied one feature at a time, in this order, between the two reordering passes.
    /// </summary>
    private static readonly string[] BasicFeatures =
        { "nukt", "akhn", "rphf", "rkrf", "pref", "blwf", "abvf", "half", "pstf", "vatu", "cjct" };
    /// <summary>
    /// Applied together in a single call after final reordering; Shape appends liga when ligatures
    /// are requested.
    /// </summary>
    private static readonly string[] PresentationFeatures =
        { "init", "pres", "abvs", "blws", "psts", "haln", "rlig", "calt", "clig", "rclt" };
    // preprocess_text_vowel_constraints: pairs whose dependent gets a dotted circle.
    private static readonly Dictionary<int, int[]> InvalidVowelSequences = new()
    {
        [0x0905] = new[] { 0x093A, 0x093B, 0x093E, 0x0945, 0x0946, 0x0949, 0x094A, 0x094B, 0x094C, 0x094F, 0x0956, 0x0957 },
        [0x0906] = new[] { 0x093A, 0x0945, 0x0946, 0x0947, 0x0948 },
        [0x0909] = new[] { 0x0941 },
        [0x090F] = new[] { 0x0945, 0x0946, 0x0947 },
        [0x0985] = new[] { 0x09BE },
        [0x098B] = new[] { 0x09C3 },
        [0x098C] = new[] { 0x09E2 },
        [0x0A05] = new[] { 0x0A3E, 0x0A48, 0x0A4C },
        [0x0A72] = new[] { 0x0A3F, 0x0A40, 0x0A47 },
        [0x0A73] = new[] { 0x0A41, 0x0A42, 0x0A4B },
        [0x0A85] = new[] { 0x0ABE, 0x0AC5, 0x0AC7, 0x0AC8, 0x0AC9, 0x0ACB, 0x0ACC },
        [0x0AC5] = new[] { 0x0ABE },
        [0x0B05] = new[] { 0x0B3E },
        [0x0B0F] = new[] { 0x0B57 },
        [0x0B13] = new[] { 0x0B57 },
        [0x0B85] = new[] { 0x0BC2 },
        [0x0C12] = new[] { 0x0C4C, 0x0C55 },
        [0x0C3F] = new[] { 0x0C55 },
        [0x0C46] = new[] { 0x0C55 },
        [0x0C4A] = new[] { 0x0C55 },
        [0x0C89] = new[] { 0x0CBE },
        [0x0C8B] = new[] { 0x0CBE },
        [0x0C92] = new[] { 0x0CCC },
        [0x0D07] = new[] { 0x0D57 },
        [0x0D09] = new[] { 0x0D57 },
        [0x0D0E] = new[] { 0x0D46 },
        [0x0D12] = new[] { 0x0D3E, 0x0D57 },
    };

    /// <summary>
    /// Lookup lists and feature flags are read once here under the chosen GSUB tags. With no GSUB,
    /// every list is empty and both flags are false. GPOS tags always list the new tag first,
    /// whichever tag GSUB uses.
    /// </summary>
    private IndicShaper(TrueTypeFont font, UnicodeScript script, Config config, bool oldSpec, string[] gsubTags)
    {
        _font = font;
        _script = script;
        _config = config;
        _oldSpec = oldSpec;
        _gsubTags = gsubTags;
        GposTags = [config.NewTag, config.OldTag];

        OpenTypeLayout? gsub = font.Gsub;
        _rphf = Lookups(gsub, gsubTags, "rphf");
        _pref = Lookups(gsub, gsubTags, "pref");
        _blwf = Lookups(gsub, gsubTags, "blwf");
        _pstf = Lookups(gsub, gsubTags, "pstf");
        _vatu = Lookups(gsub, gsubTags, "vatu");
        _hasRphf = gsub?.HasFeature(gsubTags, "rphf") ?? false;
        _hasPref = gsub?.HasFeature(gsubTags, "pref") ?? false;
        // new-spec shapers enable zero_context for every lookup except Malayalam's.
        _zeroContext = !oldSpec && script != UnicodeScript.Malayalam;
        _viramaGlyph = font.GetGlyphId(config.Virama);
    }

    /// <summary>
    /// Collects the lookup indices of the single feature k under the given script tags and drops
    /// the feature names. Without a GSUB table it returns an empty array.
    /// </summary>
    private static int[] Lookups(OpenTypeLayout? gsub, string[] scripts, string k)
    {
        return gsub?.CollectLookups(scripts, null, new HashSet<string> { k }).Select(l => l.Item1).ToArray() ?? [];
    }

    // hb_ot_shaper_indic_configs.
    private static Config? ConfigOf(UnicodeScript script) => script switch
    {
        UnicodeScript.Devanagari  => new Config(0x094D, RephPosition.BeforePost, RephMode.Implicit, true,  "dev2", "deva"),
        UnicodeScript.Bengali     => new Config(0x09CD, RephPosition.AfterSub,   RephMode.Implicit, true,  "bng2", "beng"),
        UnicodeScript.Gurmukhi    => new Config(0x0A4D, RephPosition.BeforeSub,  RephMode.Implicit, true,  "gur2", "guru"),
        UnicodeScript.Gujarati    => new Config(0x0ACD, RephPosition.BeforePost, RephMode.Implicit, true,  "gjr2", "gujr"),
        UnicodeScript.Oriya       => new Config(0x0B4D, RephPosition.AfterMain,  RephMode.Implicit, true,  "ory2", "orya"),
        UnicodeScript.Tamil       => new Config(0x0BCD, RephPosition.AfterPost,  RephMode.Implicit, true,  "tml2", "taml"),
        UnicodeScript.Telugu      => new Config(0x0C4D, RephPosition.AfterPost,  RephMode.Explicit, false, "tel2", "telu"),
        UnicodeScript.Kannada     => new Config(0x0CCD, RephPosition.AfterPost,  RephMode.Implicit, false, "knd2", "knda"),
        UnicodeScript.Malayalam   => new Config(0x0D4D, RephPosition.AfterMain,  RephMode.LogicalRepha, true, "mlm2", "mlym"),
        _ => null,
    };

    /// <summary>
    /// Returns null for scripts that have no Config. Otherwise one shaper per font and script is
    /// built on first use. A null from Create is stored too, so a face that defers to the default
    /// shaper is not checked again. As with any ConcurrentDictionary.GetOrAdd, Create may run more
    /// than once under contention, and one result is kept.
    /// </summary>
    public static IndicShaper? For(TrueTypeFont font, UnicodeScript script)
    {
        if (ConfigOf(script) is null)
            return null;
        ConcurrentDictionary<UnicodeScript, IndicShaper?> shapers = Cache.GetValue(font, static _ => new());
        return shapers.GetOrAdd(script, static (s, arg) => Create(arg.Font, s), (Font: font, Script: script));
    }

    /// <summary>Choose the GSUB script tag. Null when the face only offers DFLT/latn for the
    /// script, leaving it to the default shaper.</summary>
    private static IndicShaper? Create(TrueTypeFont font, UnicodeScript script)
    {
        // Never null here, because For has already checked ConfigOf for this script.
        Config config = ConfigOf(script)!;
        OpenTypeLayout? gsub = font.Gsub;
        // Without GSUB the shaper still runs, as old spec with no tags, so dotted circles and
        // reordering still apply.
        if (gsub is null)
            return new IndicShaper(font, script, config, true, []);
        // The new tag wins when both tags are present, which selects new-spec behaviour.
        if (gsub.HasScript(config.NewTag))
            return new IndicShaper(font, script, config, false, [config.NewTag]);
        if (gsub.HasScript(config.OldTag))
            return new IndicShaper(font, script, config, true, [config.OldTag]);
        // Neither matches: let Default Shaper handle the DFLT/latn fallback.
        if (gsub.HasScript("DFLT") || gsub.HasScript("latn"))
            return null;
        // A GSUB with none of the four tags also falls back to old spec with no tags.
        return new IndicShaper(font, script, config, true, []);
    }

    /// <summary>
    /// Shapes cps[start..end) into glyphs. positions gives each code point's source index, which
    /// becomes the glyph's Cluster and Source. The result is the buffer after the last GSUB
    /// feature; no positioning is done here.
    /// </summary>
    public List<ShapingGlyph> Shape(int[] cps, List<int> positions, int start, int end, bool ligatures)
    {
        List<ShapingGlyph> buffer = Normalize(cps, positions, start, end);
        // Runs before any GSUB so every glyph carries its syllable number, which the dotted circle
        // insertion and both reordering passes read.
        FindSyllables(buffer);

        OpenTypeLayout? gsub = _font.Gsub;
        if (gsub is not null)
            ApplyFeatures(gsub, buffer, "locl", "ccmp");

        // The positions and mask bits set here decide which glyphs the basic features below act
        // on, so this step must come before them.
        InitialReordering(buffer);

        // Each basic feature gets its own ApplyFeatures call, so every lookup of one feature runs
        // before the next feature starts.
        if (gsub is not null)
            foreach (string feature in BasicFeatures)
                ApplyFeatures(gsub, buffer, feature);

        // Runs are recomputed from the Syllable values so they match the buffer as the basic
        // features left it.
        foreach ((int syllableStart, int syllableEnd) in Syllables(buffer))
            FinalReordering(buffer, syllableStart, syllableEnd);

        if (gsub is not null)
            ApplyFeatures(gsub, buffer,
                ligatures ? PresentationFeatures.Append("liga").ToArray() : PresentationFeatures);

        return buffer;
    }

    // Applies the lookups of the given features over the whole buffer; the lookup list of
    // each feature set is collected once and cached.
    private void ApplyFeatures(OpenTypeLayout gsub, List<ShapingGlyph> buffer, params string[] features)
    {
        // The key is the joined feature names, e.g. "locl,ccmp", so the same features in another
        // order get another entry. The gsub argument is not part of the key because each shaper
        // belongs to one font.
        List<(int Lookup, string Feature)> stages = _stages.GetOrAdd(string.Join(",", features),
            _ => [.. CollectLookups(gsub, features)]);
        foreach ((int lookup, string feature) in stages)
        {
            // For these five features the fourth and sixth arguments of Apply are false. The sixth
            // is also false for locl and ccmp, and the fifth is false for every feature.
            bool zeroContext = feature is "rlig" or "calt" or "clig" or "liga" or "rclt";
            gsub.Apply(buffer, lookup, Shaper.MaskOf(feature), !zeroContext, false,
                !zeroContext && feature != "locl" && feature != "ccmp");
        }

        IEnumerable<(int, string)> CollectLookups(OpenTypeLayout layout, string[] fs) =>
            layout.CollectLookups(_gsubTags, null, new HashSet<string>(fs, StringComparer.Ordinal));
    }

    // ---------------------------------------------------------------------
    // Normalization: the vowel constraints' dotted circle, decomposition,
    // canonical ordering of marks, and composition back where the face
    // covers the composed character.
    // ---------------------------------------------------------------------

    private List<ShapingGlyph> Normalize(int[] cps, List<int> positions, int start, int end)
    {
        // Inserted dotted circles carry the bitwise complement of a position as their source,
        // which CreateGlyphs turns back into a real position.
        List<(int Cp, int Source)> buffer = InsertDottedCirclesInVowelSequences(cps, positions, start, end);

        // Decompose, but never onto a codepoint the cmap lacks.
        List<(int Cp, int Source)> decomposed = new(buffer.Count);
        // A false from Decompose means nothing was written, so the original character is kept
        // whole.
        foreach ((int cp, int source) in buffer)
            if (!Decompose(cp, source, decomposed))
                decomposed.Add((cp, source));

        // When no character after the first is a Unicode mark, there is nothing to reorder or
        // compose, and the decomposed text goes straight to glyphs. Passing this check also means
        // there are at least two characters, so decomposed[0] below exists.
        if (!buffer.Skip(1).Any(c => IsUnicodeMark(c.Cp)))
            return CreateGlyphs(decomposed);

        // Sort each run of Indic marks (up to 32 long) by combining class.
        for (int i = 0; i < decomposed.Count;)
        {
            // A character of class 0 ends a run of marks.
            if (UnicodeTables.IndicCombiningClass(decomposed[i].Cp) == 0)
            { i++; continue; }
            int j = i;
            while (j < decomposed.Count && UnicodeTables.IndicCombiningClass(decomposed[j].Cp) != 0)
                j++;
            // OrderBy is stable, so marks of equal class keep their text order. Runs of one mark,
            // or of more than 32, are left unchanged. Example: a run with classes [9, 7] becomes
            // [7, 9].
            if (j - i > 1 && j - i <= 32)
            {
                List<(int, int)> run = decomposed.GetRange(i, j - i).OrderBy(c => UnicodeTables.IndicCombiningClass(c.Cp)).ToList();
                for (int k = 0; k < run.Count; k++)
                    decomposed[i + k] = run[k];
            }
            i = j;
        }

        // Compose back where the cmap covers the result and the following mark class allows it.
        List<(int Cp, int Source)> output = new(decomposed.Count) { decomposed[0] };
        // Index in output of the current starter: the last class-0 character kept, or the first
        // character, which is treated as a starter whatever its class.
        int mark = 0;
        for (int i = 1; i < decomposed.Count; i++)
        {
            (int cp, int source) = decomposed[i];
            // A mark may compose when the starter is the last kept character, or when the last
            // kept character has a lower class than this mark, so it does not block it.
            if (IsUnicodeMark(cp) && (mark == output.Count - 1 ||
                UnicodeTables.IndicCombiningClass(output[^1].Cp) < UnicodeTables.IndicCombiningClass(cp)))
            {
                int prev = output[mark].Cp;
                // A starter that is itself a mark never composes.
                int composed = IsUnicodeMark(prev) ? 0
                    : (prev, cp) is (0x09AF, 0x09BC) ? 0x09DF     // Yya: excluded from canonical composition
                    : UnicodeTables.IndicComposition(prev, cp);
                // The composition is kept only if the font maps the composed code point. The mark
                // is then dropped and the starter index stays, so a further mark can compose onto
                // the result.
                if (composed != 0 && _font.GetGlyphId(composed) != 0)
                {
                    output[mark] = (composed, output[mark].Source);
                    continue;
                }
            }
            output.Add((cp, source));
            // Only a class-0 character becomes the new starter; a mark that did not compose leaves
            // the starter where it was.
            if (UnicodeTables.IndicCombiningClass(cp) == 0)
                mark = output.Count - 1;
        }
        return CreateGlyphs(output);
    }

    // Every character gets its glyph, Indic category and position, the default mask and its
    // GDEF class.
    private List<ShapingGlyph> CreateGlyphs(List<(int Cp, int Source)> chars)
    {
        // GDEF comes from GSUB, else from GPOS; both may be absent.
        OpenTypeLayout.Gdef? gdef = _font.Gsub?.GlyphDefinitions ?? _font.Gpos?.GlyphDefinitions;
        List<ShapingGlyph> glyphs = new(chars.Count);
        foreach ((int cp, int source) in chars)
        {
            (IndicCategory category, IndicPosition position) = UnicodeTables.IndicInfo(cp);
            // Zero when the cmap lacks cp; the glyph is still added with that id.
            int gid = _font.GetGlyphId(cp);
            // Example: a circle inserted before a vowel at position 7 arrives with source ~7 = -8.
            // Its Chars becomes empty, and its Cluster and Source are set back to 7.
            glyphs.Add(new ShapingGlyph
            {
                Gid = gid, Cluster = source, Source = source, CodePoint = cp,
                Mask = 1u,
                Category = category, Position = position,
                Class = Shaper.GlyphClassOf(gdef, gid, cp, true),
                Chars = source < 0 ? "" : null,     // inserted dotted circle owns no text
            });
            if (source < 0)     // inserted dotted circle takes the position of the vowel it precedes
                (glyphs[^1].Cluster, glyphs[^1].Source) = (~source, ~source);
        }
        return glyphs;
    }

    /// <summary>
    /// The range check keeps out values above the Unicode range before they reach the int overload
    /// of GetUnicodeCategory.
    /// </summary>
    private static bool IsUnicodeMark(int cp) => cp <= 0x10FFFF &&
        CharUnicodeInfo.GetUnicodeCategory(cp) is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>preprocess_text_vowel_constraints: before a dependent vowel that may not follow
    /// the preceding character, insert a dotted circle whose source is the negated (~) position
    /// of that vowel.</summary>
    private static List<(int Cp, int Source)> InsertDottedCirclesInVowelSequences(int[] cps, List<int> positions, int start, int end)
    {
        // Capacity only. Each inserted circle adds one entry beyond the input count.
        List<(int Cp, int Source)> output = new(end - start + 2);
        for (int i = start; i < end; i++)
        {
            // Every input character is copied once and in order; circles are the only additions.
            output.Add((cps[i], positions[i]));
            // The last character has no follower, so it is never tested as the first of a pair.
            if (i + 1 >= end)
                continue;
            // Example: a table key followed by one of its listed vowels sets dotted, and the
            // output becomes key, circle, vowel.
            bool dotted = InvalidVowelSequences.TryGetValue(cps[i], out int[]? vowels) && Array.IndexOf(vowels, cps[i + 1]) >= 0;
            // Devanagari Ra + virama + independent I: the circle goes before the I.
            if (cps[i] == 0x0930 && cps[i + 1] == 0x094D && i + 2 < end && cps[i + 2] == 0x0907)
            { output.Add((cps[++i], positions[i])); dotted = true; }
            // When the Ra rule fired, i already points at the virama, so i + 1 is the independent
            // vowel, whose bounds were checked above.
            if (dotted)
            {
                // The circle's source is the complement of the next character's position, so
                // CreateGlyphs can give the circle that character's cluster.
                output.Add((0x25CC, ~positions[i + 1]));
                // The vowel is consumed here, so it is never tested as the first member of a pair.
                i++;
                output.Add((cps[i], positions[i]));
            }
        }
        return output;
    }

    /// <summary>Decomposes cp recursively, but only where the face has glyphs for the parts;
    /// a few precomposed letters are kept whole.</summary>
    private bool Decompose(int cp, int source, List<(int Cp, int Source)> output)
    {
        // These code points are never decomposed, even when the table has a decomposition for
        // them.
        if (cp is 0x0931 or 0x09DC or 0x09DD or 0x0B94)
            return false;
        // Only a two-part decomposition goes on; anything else leaves cp whole.
        if (UnicodeTables.IndicDecomposition(cp) is not (int left, int right))
            return false;
        // The right part must have a glyph, otherwise the character stays whole.
        if (_font.GetGlyphId(right) == 0)
            return false;
        // The left part is split recursively first, and its parts are written before the right
        // part. If the left part cannot be split and has no glyph, false is returned and the
        // caller keeps cp whole.
        if (Decompose(left, source, output))
            output.Add((right, source));
        else if (_font.GetGlyphId(left) == 0)
            return false;
        else
        {
            output.Add((left, source));
            output.Add((right, source));
        }
        return true;
    }

    // ---------------------------------------------------------------------
    // Syllables: each glyph's category becomes a letter, and the syllable
    // patterns are matched against the resulting word.
    // ---------------------------------------------------------------------

    private static char Letter(IndicCategory category) => category switch
    {
        IndicCategory.C => 'c',
        IndicCategory.V => 'v',
        IndicCategory.N => 'n',
        IndicCategory.H => 'h',
        IndicCategory.ZWNJ => 'w',
        IndicCategory.ZWJ => 'j',
        IndicCategory.M => 'm',
        IndicCategory.SM => 's',
        IndicCategory.A => 'a',
        IndicCategory.Placeholder => 'p',
        IndicCategory.DottedCircle => 'd',
        IndicCategory.RS => 'r',
        IndicCategory.Repha => 'e',
        IndicCategory.Ra => 'R',
        IndicCategory.CM => 'k',
        IndicCategory.Symbol => 'y',
        IndicCategory.CS => 't',
        _ => 'x',
    };

    // Patterns in priority order, each anchored to match a whole candidate.
    private static readonly Regex[] SyllablePatterns = BuildPatterns();

    /// <summary>
    /// Each pattern is wrapped as ^(?:...)$ so IsMatch tests a whole candidate span. The
    /// non-backtracking engine keeps matching time linear in the span length. The array order gives
    /// the syllable type constants.
    /// </summary>
    private static Regex[] BuildPatterns() =>
        new[]
        {
            // consonant syllables
            "[et]?[cR]j?(?:w?r)?(?:nn?)?(?:[jw]?h(?:jn?)?[cR]j?(?:w?r)?(?:nn?)?)*k?(?:(?:[jw]?h(?:jn?)?|hw)|(?:[jw]*mn?h?)*)(?:[jw]?ss?w?)?a*",
            // vowel syllables
            "(?:Rh|e)?v(?:w?r)?(?:nn?)?(?:j|(?:[jw]?h(?:jn?)?[cR]j?(?:w?r)?(?:nn?)?)*k?(?:(?:[jw]?h(?:jn?)?|hw)|(?:[jw]*mn?h?)*)(?:[jw]?ss?w?)?a*)",
            // standalone clusters
            "(?:[et]?p|(?:Rh|e)?d)(?:w?r)?(?:nn?)?(?:[jw]?h(?:jn?)?[cR]j?(?:w?r)?(?:nn?)?)*k?(?:(?:[jw]?h(?:jn?)?|hw)|(?:[jw]*mn?h?)*)(?:[jw]?ss?w?)?a*",
            // symbol clusters
            "yn?(?:[jw]?ss?w?)?a*",
            // broken clusters
            "(?:Rh|e)?(?:w?r)?(?:nn?)?(?:[jw]?h(?:jn?)?[cR]j?(?:w?r)?(?:nn?)?)*k?(?:(?:[jw]?h(?:jn?)?|hw)|(?:[jw]*mn?h?)*)(?:[jw]?ss?w?)?a*",
        }.Select(p => new Regex("^(?:" + p + ")$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)).ToArray();

    /// <summary>
    /// Turns each glyph into one letter and cuts the resulting word greedily from the left into
    /// syllables.
    /// </summary>
    private static void FindSyllables(List<ShapingGlyph> buffer)
    {
        char[] word = buffer.Select(g => Letter(g.Category)).ToArray();
        int syllable = 0;
        for (int offset = 0; offset < word.Length;)
        {
            // Longest match first; at equal length the earlier pattern wins. Candidates stop at
            // a non-Indic glyph and are capped at 48 glyphs.
            int end = offset;
            // Example: for the letters "chcmx" at offset 0, the candidate is the four letters
            // before the x.
            while (end < word.Length && word[end] != 'x' && end - offset < 48)
                end++;
            // Defaults used when no pattern matches any length: one glyph, typed NonIndicCluster.
            int matchLength = 1, type = NonIndicCluster;
            // Tries the longest length first, with every pattern at each length, and stops at the
            // first hit. Example: "chc" matches the consonant pattern whole, so it is not split
            // into shorter syllables.
            for (int len = end - offset; len >= 1 && type == NonIndicCluster; len--)
                for (int p = 0; p < SyllablePatterns.Length; p++)
                    if (SyllablePatterns[p].IsMatch(word.AsSpan(offset, len)))
                    { matchLength = len; type = p; break; }

            // Parses as ((++syllable) << 4) | type, so numbers never repeat within a buffer. The
            // first syllable, of type 0, gets 16.
            int tag = ++syllable << 4 | type;
            // Every glyph of a syllable gets the smallest cluster among them.
            int cluster = int.MaxValue;
            for (int k = offset; k < offset + matchLength; k++)
                cluster = Math.Min(cluster, buffer[k].Cluster);
            for (int k = offset; k < offset + matchLength; k++)
            {
                buffer[k].Syllable = tag;
                buffer[k].Cluster = cluster;
            }
            offset += matchLength;
        }
    }

    /// <summary>Contiguous [start, end) runs of equal Syllable value (hb_ot_shaper_foreach_syllable).</summary>
    private static List<(int Start, int End)> Syllables(List<ShapingGlyph> buffer)
    {
        // FindSyllables gives each syllable its own number, so each run found here is exactly one
        // syllable. An empty buffer yields no runs.
        List<(int, int)> syllables = new();
        for (int start = 0; start < buffer.Count;)
        {
            int end = start + 1;
            while (end < buffer.Count && buffer[end].Syllable == buffer[start].Syllable)
                end++;
            syllables.Add((start, end));
            start = end;
        }
        return syllables;
    }

    // ---------------------------------------------------------------------
    // Initial reordering: consonant positions from the virama substitution
    // tests, dotted circles for broken clusters, and per-syllable reordering.
    // ---------------------------------------------------------------------

    private static uint F(IndicCategory category) => 1u << (int)category;
    /// <summary>
    /// A ligated glyph matches no category set at all.
    /// </summary>
    private static bool IsOneOf(ShapingGlyph g, uint flags) => !g.Ligated && (flags & F(g.Category)) != 0;
    private static bool IsConsonant(ShapingGlyph g) => IsOneOf(g, ConsonantFlags);
    private static bool IsHalant(ShapingGlyph g) => IsOneOf(g, F(IndicCategory.H));
    private static bool IsJoiner(ShapingGlyph g) => IsOneOf(g, JoinerFlags);

    /// <summary>Whether the glyph sequence would be substituted by the given lookups.</summary>
    private bool Would(int[] lookups, params int[] glyphs) =>
        lookups.Length != 0 && _font.Gsub!.WouldSubstitute(lookups, _zeroContext, glyphs);

    /// <summary>
    /// Tests the virama on each side of the consonant: blwf or vatu gives BelowC, then pstf gives
    /// PostC, then pref also gives PostC. A consonant that none of these would substitute stays
    /// BaseC. Results are cached per glyph id.
    /// </summary>
    private IndicPosition ConsonantPosition(int consonant) => _consonantPositions.GetOrAdd(consonant, c =>
    {
        int virama = _viramaGlyph;
        bool below = Would(_blwf, virama, c) || Would(_blwf, c, virama) || Would(_vatu, virama, c) || Would(_vatu, c, virama);
        if (below)
            return IndicPosition.BelowC;

        bool post = Would(_pstf, virama, c) || Would(_pstf, c, virama);
        if (post)
            return IndicPosition.PostC;

        bool above = Would(_pref, virama, c) || Would(_pref, c, virama);
        if (above)
            return IndicPosition.PostC;

        return IndicPosition.BaseC;
    });

    private void InitialReordering(List<ShapingGlyph> buffer)
    {
        // Only consonants still at BaseC get a tested position, and none are tested without a
        // virama glyph.
        if (_viramaGlyph != 0)
            foreach (ShapingGlyph g in buffer)
                if (g.Position == IndicPosition.BaseC)
                    g.Position = ConsonantPosition(g.Gid);

        // Circles go in before reordering, so a broken cluster reorders around the circle, which
        // ConsonantFlags lets act as a base.
        InsertDottedCircles(buffer);

        // Symbol and non-Indic clusters keep their order.
        foreach ((int start, int end) in Syllables(buffer))
            if ((byte)(buffer[start].Syllable & 15) is ConsonantSyllable or VowelSyllable or StandaloneCluster or BrokenCluster)
                ReorderSyllable(buffer, start, end);
    }

    private void InsertDottedCircles(List<ShapingGlyph> buffer)
    {
        // Without a dotted circle glyph, broken clusters are left as they are.
        int glyph = _font.GetGlyphId(0x25CC);
        if (glyph == 0)
            return;
        OpenTypeLayout.Gdef? gdef = _font.Gsub?.GlyphDefinitions ?? _font.Gpos?.GlyphDefinitions;

        // One dotted circle per broken syllable, after any leading repha.
        int lastSyllable = -1;
        for (int i = 0; i < buffer.Count; i++)
        {
            int syllable = buffer[i].Syllable;
            // lastSyllable lets only the first glyph of each broken syllable trigger an insertion.
            if (syllable == lastSyllable || (syllable & 15) != BrokenCluster)
                continue;
            lastSyllable = syllable;
            ShapingGlyph broken = buffer[i];
            // The circle copies the cluster, source and mask of the syllable's first glyph, so it
            // joins that cluster and gets the same default features.
            ShapingGlyph placeholder = new()
            {
                Gid = glyph, Cluster = broken.Cluster, Source = broken.Source, CodePoint = 0x25CC,
                Mask = broken.Mask, Syllable = syllable,
                Category = IndicCategory.DottedCircle, Position = IndicPosition.End, Chars = "",
                Class = Shaper.GlyphClassOf(gdef, glyph, 0x25CC, true),
            };
            int insert = i;
            // Leading repha glyphs of the same syllable stay in front of the circle.
            while (insert < buffer.Count && buffer[insert].Syllable == syllable && buffer[insert].Category == IndicCategory.Repha)
                insert++;
            buffer.Insert(insert, placeholder);
            // Setting i to the circle's index resumes the loop after it; the rest of the syllable
            // is then skipped through lastSyllable.
            i = insert;
        }
    }

    /// <summary>
    /// For one syllable [start, end), finds the reph and the base, gives each glyph a position,
    /// sorts the syllable by position, and sets feature mask bits. The local limit ends up holding
    /// the base index, or end when no glyph qualifies.
    /// </summary>
    private void ReorderSyllable(List<ShapingGlyph> b, int start, int end)
    {
        // Kannada Ra + halant + ZWJ: swap the halant and the ZWJ.
        if (_script == UnicodeScript.Kannada && start + 3 <= end &&
            IsOneOf(b[start], F(IndicCategory.Ra)) &&
            IsOneOf(b[start + 1], F(IndicCategory.H)) &&
            IsOneOf(b[start + 2], F(IndicCategory.ZWJ)))
            (b[start + 1], b[start + 2]) = (b[start + 2], b[start + 1]);

        // The base starts at end, and the scan below moves it back.
        int limit = end;
        bool rephPos = false;
        int headOffset = start;

        // Reph: Ra + halant (implicit), Ra + halant + ZWJ (explicit), or a logical repha.
        bool explicitRephClash = _hasRphf && start + 3 <= end &&
            _config.RephMode == RephMode.Explicit && b[start + 2].Category == IndicCategory.ZWJ;
        // Implicit mode needs a non-joiner third glyph, and explicit mode needs a ZWJ there. In
        // both modes rphf must be able to substitute the leading glyphs. A syllable shorter than
        // three glyphs never gets a reph through this branch.
        if (_hasRphf && start + 3 <= end &&
            (_config.RephMode == RephMode.Implicit && !IsJoiner(b[start + 2]) || explicitRephClash))
        {
            bool mightReph = Would(_rphf, b[start].Gid, b[start + 1].Gid) ||
                (_config.RephMode == RephMode.Explicit && Would(_rphf, b[start].Gid, b[start + 1].Gid, b[start + 2].Gid));
            if (mightReph)
            {
                // headOffset moves past the Ra, the halant and any joiners, so the base scan never
                // picks them.
                headOffset += 2;
                while (headOffset < end && IsJoiner(b[headOffset]))
                    headOffset++;
                // With a reph the base defaults to start, the Ra itself, until the scan finds a
                // consonant.
                limit = start;
                rephPos = true;
            }
        }
        else if (_config.RephMode == RephMode.LogicalRepha && b[start].Category == IndicCategory.Repha)
        {
            headOffset++;
            while (headOffset < end && IsJoiner(b[headOffset]))
                headOffset++;
            limit = start;
            rephPos = true;
        }

        // Scans from the last glyph back to headOffset. A consonant neither below-base nor
        // post-base is the base. Below-base consonants, and post-base ones met before any
        // below-base one, only move the tentative base back. A ZWJ after a halant stops the scan.
        // Example: in C1 H C2 with C2 at BelowC, C2 sets seenBlw and the base to 2, then C1 at
        // BaseC becomes the base.
        int basePos = end;
        bool seenBlw = false;
        do
        {
            basePos--;
            if (IsConsonant(b[basePos]))
            {
                if (b[basePos].Position != IndicPosition.BelowC &&
                    (b[basePos].Position != IndicPosition.PostC || seenBlw))
                {
                    limit = basePos;
                    break;
                }
                if (b[basePos].Position == IndicPosition.BelowC)
                    seenBlw = true;
                limit = basePos;
            }
            else if (start < basePos && b[basePos].Category == IndicCategory.ZWJ && b[basePos - 1].Category == IndicCategory.H)
                break;
        }
        while (basePos > headOffset);

        // A reph that would itself be the base is not a reph.
        if (rephPos && limit == start && headOffset - limit <= 2)
            rephPos = false;

        // Glyphs before the base are capped at PreC; lower positions such as pre-base matras are
        // kept.
        for (int i = start; i < limit; i++)
            if (b[i].Position > IndicPosition.PreC)
                b[i].Position = IndicPosition.PreC;
        if (limit < end)
            b[limit].Position = IndicPosition.BaseC;

        // After the sort, only leading glyphs still at RaToBecomeReph receive RphfMask.
        if (rephPos)
            b[start].Position = IndicPosition.RaToBecomeReph;

        // Old spec moves the first halant after the base to just after the syllable's last
        // consonant, or in Kannada also a later halant. Nothing moves if the glyph found is a
        // halant or lies at or before the halant. Example: C1 H C2 M with base C1 becomes C1 C2 H
        // M.
        if (_oldSpec)
        {
            bool kannada = _script == UnicodeScript.Kannada;
            for (int i = limit + 1; i < end; i++)
                if (b[i].Category == IndicCategory.H)
                {
                    int j = end - 1;
                    for (; j > i; j--)
                        if (IsConsonant(b[j]) || (kannada && b[j].Category == IndicCategory.H))
                            break;
                    if (b[j].Category != IndicCategory.H && j > i)
                    {
                        ShapingGlyph halant = b[i];
                        b.RemoveAt(i);
                        b.Insert(j, halant);
                    }
                    break;
                }
        }

        // Nukta, halant, joiner, RS and CM glyphs take the position of the nearest earlier glyph
        // that is not at Smvd, so the sort keeps them with it. Start is used at the front of the
        // syllable.
        IndicPosition lastPosition = IndicPosition.Start;
        for (int i = start; i < end; i++)
            if ((F(b[i].Category) & ((1u << (int)IndicCategory.N) | (1u << (int)IndicCategory.H) | (1u << (int)IndicCategory.ZWNJ) |
                                     (1u << (int)IndicCategory.ZWJ) | (1u << (int)IndicCategory.RS) | (1u << (int)IndicCategory.CM))) != 0)
            {
                b[i].Position = lastPosition;
                // A halant that inherits PreM instead takes the position of the nearest earlier
                // non-PreM glyph, so it is not carried along with the pre-base matras.
                if (b[i].Category == IndicCategory.H && b[i].Position == IndicPosition.PreM)
                {
                    for (int j = i; j > start; j--)
                        if (b[j - 1].Position != IndicPosition.PreM)
                        { b[i].Position = b[j - 1].Position; break; }
                }
            }
            else if (b[i].Position != IndicPosition.Smvd)
                lastPosition = b[i].Position;

        // After the base, glyphs between two consonants take the next consonant's position, so
        // they sort with it. A matra restarts the run, and glyphs at Smvd or a later position keep
        // their own.
        for (int i = limit, last = limit; ++i < end;)
            if (IsConsonant(b[i]))
            {
                for (int j = last + 1; j < i; j++)
                    if (b[j].Position < IndicPosition.Smvd)
                        b[j].Position = b[i].Position;
                last = i;
            }
            else if (b[i].Category == IndicCategory.M)
                last = i;

        // OrderBy is stable, so glyphs with equal positions keep their relative order. The result
        // depends on the numeric order of IndicPosition.
        List<ShapingGlyph> sorted = b.GetRange(start, end - start).OrderBy(static g => g.Position).ToList();
        for (int i = 0; i < sorted.Count; i++)
            b[start + i] = sorted[i];

        // baseIndex stays at end when no glyph is at BaseC; the pre-base mask loop then covers the
        // whole syllable.
        int firstMatra = end, lastMatra = end, baseIndex = end;
        for (int i = start; i < end; i++)
            if (b[i].Position == IndicPosition.BaseC)
            { baseIndex = i; break; }
            else if (b[i].Position == IndicPosition.PreM)
            {
                if (firstMatra == end)
                    firstMatra = i;
                lastMatra = i;
            }
        // Reverse the pre-base matras, then restore the order within each matra run.
        if (firstMatra < lastMatra)
        {
            // Example: M1 N1 M2 N2, all at PreM, reverses to N2 M2 N1 M1. Restoring each run that
            // ends in a matra gives M2 N2 M1 N1, so the matras swap while each keeps its following
            // marks.
            b.Reverse(firstMatra, lastMatra - firstMatra + 1);
            int matraStart = firstMatra;
            for (int i = matraStart; i <= lastMatra; i++)
                if (b[i].Category == IndicCategory.M)
                {
                    b.Reverse(matraStart, i - matraStart + 1);
                    matraStart = i + 1;
                }
        }

        // Stops at the first glyph not at RaToBecomeReph, so only the leading reph glyphs take
        // rphf.
        for (int i = start; i < end && b[i].Position == IndicPosition.RaToBecomeReph; i++)
            b[i].Mask |= RphfMask;

        // New-spec scripts with BlwfPreAndPost also allow below forms before the base.
        uint preBaseMask = HalfMask | (!_oldSpec && _config.BlwfPreAndPost ? BlwfMask : 0);
        for (int i = start; i < baseIndex; i++)
            b[i].Mask |= preBaseMask;
        // Every glyph after the base may take blwf, abvf and pstf.
        for (int i = baseIndex + 1; i < end; i++)
            b[i].Mask |= BlwfMask | AbvfMask | PstfMask;

        // Old-spec Devanagari: Ra + halant before the base takes below forms.
        if (_oldSpec && _script == UnicodeScript.Devanagari)
            for (int i = start; i + 1 < baseIndex; i++)
                if (b[i].Category == IndicCategory.Ra && b[i + 1].Category == IndicCategory.H &&
                    (i + 2 == baseIndex || b[i + 2].Category != IndicCategory.ZWJ))
                {
                    b[i].Mask |= BlwfMask;
                    b[i + 1].Mask |= BlwfMask;
                }

        // Mark the first post-base pair that pref would substitute.
        if (_hasPref && baseIndex + 2 < end)
            for (int i = baseIndex + 1; i + 1 < end; i++)
                if (Would(_pref, b[i].Gid, b[i + 1].Gid))
                { b[i].Mask |= PrefMask; b[i + 1].Mask |= PrefMask; break; }

        // A ZWNJ disables half forms back to the previous consonant.
        for (int i = start + 1; i < end; i++)
            if (IsJoiner(b[i]))
            {
                // Only a ZWNJ clears half; a ZWJ walks back without changing anything. The walk
                // clears each glyph down to and including the previous consonant, or down to
                // start. Example: C1 H ZWNJ C2 clears half on H and C1.
                bool nonJoiner = b[i].Category == IndicCategory.ZWNJ;
                int j = i;
                do
                {
                    j--;
                    if (nonJoiner)
                        b[j].Mask &= ~HalfMask;
                }
                while (j > start && !IsConsonant(b[j]));
            }
    }

    /// <summary>Final reordering after the basic features: finds the base again, then moves
    /// pre-base matras, the reph and formed pre-base-reordering glyphs into place.</summary>
    private void FinalReordering(List<ShapingGlyph> b, int start, int end)
    {
        // A virama that came out of a multiple substitution is a halant again.
        if (_viramaGlyph != 0)
            for (int i = start; i < end; i++)
                if (b[i].Gid == _viramaGlyph && b[i].Ligated && b[i].Multiplied)
                {
                    // IsHalant rejects ligated glyphs, so clearing these flags is what lets the
                    // tests below treat this glyph as a halant.
                    b[i].Category = IndicCategory.H;
                    b[i].Ligated = b[i].Multiplied = false;
                }

        // Turned off once the base moves onto the pref glyph, which also skips step 3.
        bool tryPref = _hasPref;
        int baseIndex = start;
        while (baseIndex < end)
        {
            // The base is the first glyph at BaseC or a later position.
            if (b[baseIndex].Position >= IndicPosition.BaseC)
            {
                if (tryPref && baseIndex + 1 < end)
                {
                    for (int i = baseIndex + 1; i < end; i++)
                        if ((b[i].Mask & PrefMask) != 0)
                        {
                            // If the first PrefMask glyph did not become a ligature (substituted,
                            // ligated, not multiplied), the base moves onto it and past any
                            // halants, and is marked BaseC. A formed ligature leaves the base
                            // where it is and is moved in step 3.
                            if (!(b[i].Substituted && b[i].Ligated && !b[i].Multiplied))
                            {
                                baseIndex = i;
                                while (baseIndex < end && IsHalant(b[baseIndex]))
                                    baseIndex++;
                                if (baseIndex < end)
                                    b[baseIndex].Position = IndicPosition.BaseC;
                                tryPref = false;
                            }
                            break;
                        }
                    // Every glyph from the pref glyph onward was a halant, so there is no base.
                    if (baseIndex == end)
                        break;
                }

                // Malayalam: a below-form consonant after a halant (and joiners) becomes the base.
                if (_script == UnicodeScript.Malayalam)
                    for (int i = baseIndex + 1; i < end; i++)
                    {
                        while (i < end && IsJoiner(b[i]))
                            i++;
                        if (i == end || !IsHalant(b[i]))
                            break;
                        i++;
                        while (i < end && IsJoiner(b[i]))
                            i++;
                        // Each halant, with joiners around it, followed by a below-form consonant
                        // moves the base onto that consonant. The loop goes on, so a later such
                        // consonant wins.
                        if (i < end && IsConsonant(b[i]) && b[i].Position == IndicPosition.BelowC)
                        {
                            baseIndex = i;
                            b[baseIndex].Position = IndicPosition.BaseC;
                        }
                    }

                // A base at a position later than BaseC steps back one glyph.
                if (start < baseIndex && b[baseIndex].Position > IndicPosition.BaseC)
                    baseIndex--;
                break;
            }
            baseIndex++;
        }

        // With no base found and a final unligated ZWJ, the ZWJ becomes the base.
        if (baseIndex == end && start < baseIndex && IsOneOf(b[baseIndex - 1], F(IndicCategory.ZWJ)))
            baseIndex--;

        // The base steps back over unligated nuktas and halants, but never past start.
        if (baseIndex < end)
            while (start < baseIndex && IsOneOf(b[baseIndex], F(IndicCategory.N) | F(IndicCategory.H)))
                baseIndex--;               // → Halant, Nukta

        // 1. Pre-base matras move to just after the last halant before the base.
        if (start + 1 < end && start < baseIndex)
        {
            // Without a base, the search starts two glyphs before the end.
            int leftMost = baseIndex == end ? baseIndex - 2 : baseIndex - 1;
            if (_script is not UnicodeScript.Malayalam and not UnicodeScript.Tamil)
                while (true)
                {
                    // Outside Malayalam and Tamil, finds the nearest matra or halant before the
                    // base. A matra, or a halant at PreM, cancels the move by setting leftMost to
                    // start. A halant followed by ZWJ is passed over, and the search goes on
                    // before it.
                    while (leftMost > start && !IsOneOf(b[leftMost], F(IndicCategory.M) | F(IndicCategory.H)))
                        leftMost--;
                    if (!IsHalant(b[leftMost]) || b[leftMost].Position == IndicPosition.PreM)
                    {
                        leftMost = start;
                        break;
                    }
                    if (leftMost + 1 >= end || b[leftMost + 1].Category != IndicCategory.ZWJ || leftMost <= start)
                        break;
                    leftMost--;
                }

            // Each pre-base matra found while scanning down moves to leftMost, which then steps
            // back, so several matras keep their order. Example: M C1 H C2 with base C2 becomes C1
            // H M C2.
            if (start < leftMost && b[leftMost].Position != IndicPosition.PreM)
                for (int i = leftMost; i > start; i--)
                    if (b[i - 1].Position == IndicPosition.PreM)
                    {
                        int pre = i - 1;
                        // A matra moved from before the base to at or after it shifts the base
                        // down one place.
                        if (pre < baseIndex && baseIndex <= leftMost)
                            baseIndex--;
                        ShapingGlyph movedGlyph = b[pre];
                        b.RemoveAt(pre);
                        b.Insert(leftMost, movedGlyph);
                        leftMost--;
                    }
        }

        // 2. The reph moves to its script's position.
        if (start + 1 < end && b[start].Position == IndicPosition.RaToBecomeReph)
        {
            // A reph is a logical repha glyph that stayed unligated, or another glyph that rphf
            // turned into a ligature. A Ra that rphf left alone is not moved.
            bool isRepha = b[start].Category == IndicCategory.Repha ^ (b[start].Ligated && !b[start].Multiplied);
            if (isRepha)
            {
                RephPosition rephPos = _config.RephPosition;
                int newRephPos = start;
                // Return true if a halant before the base was found (move to behind it).
                bool AfterFirstHalant()
                {
                    // Looks only between the reph and the base. A joiner right after the halant is
                    // included, so the reph lands after it.
                    newRephPos = start + 1;
                    while (newRephPos < baseIndex && !IsHalant(b[newRephPos]))
                        newRephPos++;
                    if (newRephPos < baseIndex && IsHalant(b[newRephPos]))
                    {
                        if (newRephPos + 1 < baseIndex && IsJoiner(b[newRephPos + 1]))
                            newRephPos++;  // include a joiner after the halant
                        return true;
                    }
                    return false;
                }
                bool found = false;
                // Every mode first tries the spot after the first pre-base halant: AfterMain and
                // AfterSub try it here and then their spots after the base, while AfterPost tries
                // it in the step below.
                if (rephPos != RephPosition.AfterPost)
                {
                    found = AfterFirstHalant();
                    if (!found && rephPos == RephPosition.AfterMain)
                    {
                        // After the base and anything up to AFTER_MAIN.
                        newRephPos = baseIndex;
                        // Walks forward while the next glyph's position is AfterMain or earlier,
                        // so the reph lands after the last such glyph that follows the base.
                        while (newRephPos + 1 < end && b[newRephPos + 1].Position <= IndicPosition.AfterMain)
                            newRephPos++;
                        found = newRephPos < end;
                    }
                    // After the base, up to the first POST_C, AFTER_POST or SMVD glyph.
                    if (!found && rephPos == RephPosition.AfterSub)
                    {
                        newRephPos = baseIndex;
                        while (newRephPos + 1 < end && b[newRephPos + 1].Position is not
                                   (IndicPosition.PostC or IndicPosition.AfterPost or IndicPosition.Smvd))
                            newRephPos++;
                        found = newRephPos < end;
                    }
                }

                if (!found)
                    found = AfterFirstHalant();

                if (!found)
                {
                    // At the end, before any SMVD; after a final halant, step back over matras.
                    newRephPos = end - 1;
                    while (newRephPos > start && b[newRephPos].Position == IndicPosition.Smvd)
                        newRephPos--;
                    if (IsHalant(b[newRephPos]))
                        for (int i = baseIndex + 1; i < newRephPos; i++)
                            if (b[i].Category == IndicCategory.M)
                                newRephPos--;
                }

                // RemoveAt then Insert at newRephPos puts the reph right after the glyph that held
                // that index. Example: with the reph at 0 and newRephPos 2, the glyphs at 1 and 2
                // move to 0 and 1, the reph sits at 2, and a base at 2 becomes 1.
                ShapingGlyph movedGlyph = b[start];
                b.RemoveAt(start);
                b.Insert(newRephPos, movedGlyph);
                if (start < baseIndex && baseIndex <= newRephPos)
                    baseIndex--;
            }
        }

        // 3. A formed pref glyph after the base moves before it, behind any halant or matra.
        if (tryPref && baseIndex + 1 < end)
            for (int i = baseIndex + 1; i < end; i++)
                if ((b[i].Mask & PrefMask) != 0)
                {
                    // Only a pref glyph formed as a ligature moves; either way only the first
                    // PrefMask glyph is considered.
                    if (b[i].Ligated && !b[i].Multiplied)
                    {
                        // newPos starts at the base. Outside Malayalam and Tamil it moves back to
                        // just after the nearest matra or halant, or to start.
                        int newPos = baseIndex;
                        if (_script is not UnicodeScript.Malayalam and not UnicodeScript.Tamil)
                            while (newPos > start && !IsOneOf(b[newPos - 1], F(IndicCategory.M) | F(IndicCategory.H)))
                                newPos--;
                        if (newPos > start && IsHalant(b[newPos - 1]) && newPos < end && IsJoiner(b[newPos]))
                            newPos++;           // include Halant+ZWNJ/ZWJ
                        int oldPos = i;
                        ShapingGlyph saved = b[oldPos];
                        b.RemoveAt(oldPos);
                        b.Insert(newPos, saved);
                        // Inserting the glyph at or before the base pushes the base one place
                        // right.
                        if (newPos <= baseIndex && baseIndex < oldPos)
                            baseIndex++;
                    }
                    break;
                }

        // A word-initial pre-base matra takes 'init'.
        if (b[start].Position == IndicPosition.PreM && (start == 0 || !IsWordCharacter(b[start - 1].CodePoint)))
            b[start].Mask |= InitMask;
    }

    /// <summary>Letters, marks, format, surrogate, private-use and unassigned code points.</summary>
    private static bool IsWordCharacter(int cp) => cp <= 0x10FFFF && CharUnicodeInfo.GetUnicodeCategory(cp) is <= UnicodeCategory.EnclosingMark or
        (>= UnicodeCategory.Format and <= UnicodeCategory.PrivateUse) or UnicodeCategory.OtherNotAssigned;
}
