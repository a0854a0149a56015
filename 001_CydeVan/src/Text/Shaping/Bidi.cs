/*
 * Computes Unicode bidirectional embedding levels for a paragraph of code points and turns one
 * line's levels into a visual index order. Levels first classifies every code point and picks the
 * paragraph level from the first strong character, unless a level is given. It then runs Explicit
 * for explicit levels and overrides, and groups the characters that are not removed into isolating
 * run sequences. ResolveSequence resolves each sequence through the weak, bracket-pair and neutral
 * rules before raising implicit levels. classes keeps the raw classification throughout, while
 * types and levels are rewritten in place by each stage. VisualOrder works independently on
 * whatever slice of levels the caller passes for a line.
 */
namespace CydeVan.Text.Shaping;

/// <summary>
/// UAX #9 bidirectional algorithm, reimplemented from the specification.
/// Given code points it returns per-character embedding levels over the whole
/// text; callers segment lines and reorder each one for display.
/// </summary>
internal static class Bidi
{
    /// <summary>
    /// Highest level an embedding or isolate may push; anything beyond it is counted as overflow
    /// instead of pushed.
    /// </summary>
    private const int MaxDepth = 125;

    /// <summary>Resolved levels for each code point of a paragraph.</summary>
    public static byte[] Levels(ReadOnlySpan<int> text, int? paragraphLevel = null)
    {
        int length = text.Length;
        var classes = new BidiClass[length];
        for (int i = 0; i < length; i++)
        {
            classes[i] = UnicodeTables.BidiClassOf(text[i]);
        }

        // With no level given, the paragraph is left-to-right (0) unless its first strong
        // character outside isolates is R or AL.
        int paragraph = paragraphLevel ?? FirstStrong(classes, 0, length);
        var levels = new byte[length];
        // types starts as a copy so that overrides and the rule passes can rewrite it, while
        // classes keeps the raw classes for X9 removal and isolate matching.
        var types = (BidiClass[])classes.Clone();
        Explicit(classes, types, levels, paragraph);

        // A snapshot of the explicit levels; ResolveSequence derives sos and eos from it, because
        // levels is raised in place as earlier sequences resolve.
        var original = (byte[])levels.Clone();
        foreach (List<int> sequence in IsolatingRunSequences(classes, types, levels, paragraph))
        {
            ResolveSequence(text, classes, types, levels, original, sequence, paragraph);
        }

        // Characters removed by X9 take the level of the preceding character.
        for (int i = 0; i < length; i++)
        {
            if (IsRemovedByX9(classes[i]))
            {
                // A removed character at index 0 falls back to the paragraph level.
                levels[i] = i > 0 ? levels[i - 1] : (byte)paragraph;
            }
        }

        // L1: trailing whitespace and any separators take the paragraph level.
        for (int i = 0; i < length; i++)
        {
            BidiClass type = classes[i];
            // A segment or paragraph separator resets to the paragraph level, together with the
            // whitespace-like characters directly before it.
            if (type == BidiClass.B || type == BidiClass.S)
            {
                levels[i] = (byte)paragraph;
                for (int j = i - 1; j >= 0 && IsWhitespaceLike(classes[j]); j--)
                {
                    levels[j] = (byte)paragraph;
                }
            }
        }

        // The same reset applies at the end of the text; in R R WS WS at paragraph level 0, both
        // spaces go back to 0.
        for (int i = length - 1; i >= 0 && IsWhitespaceLike(classes[i]); i--)
        {
            levels[i] = (byte)paragraph;
        }

        return levels;
    }

    /// <summary>First strong direction driving a paragraph level (P2/P3).</summary>
    public static int ParagraphLevel(ReadOnlySpan<int> text)
    {
        var classes = new BidiClass[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            classes[i] = UnicodeTables.BidiClassOf(text[i]);
        }

        return FirstStrong(classes, 0, classes.Length);
    }

    /// <summary>Visual order of character indices for a single line (L2).</summary>
    public static int[] VisualOrder(byte[] levels)
    {
        // Implements L2: for each level from the highest down to the lowest odd level, every
        // maximal run at or above that level is reversed. With levels 0 1 1 2, the pass for level
        // 2 reverses index 3 alone and the pass for level 1 reverses positions 1 to 3, giving 0 3
        // 2 1.
        int length = levels.Length;
        var order = new int[length];
        for (int i = 0; i < length; i++)
        {
            order[i] = i;
        }

        if (length == 0)
        {
            return order;
        }

        int max = levels.Max();
        // With no odd level, minOdd defaults to 255, which stops the loop for any lower maximum
        // and leaves the identity order.
        int minOdd = levels.Where(l => (l & 1) == 1).DefaultIfEmpty((byte)255).Min();
        for (int level = max; level >= minOdd && level > 0; level--)
        {
            int i = 0;
            while (i < length)
            {
                // Reversals only move indices within a run at or above the current level, so the
                // pattern of which slots are at or above each level never changes, and testing
                // through order matches testing by position.
                if (levels[order[i]] < level)
                {
                    i++;
                    continue;
                }

                int start = i;
                while (i < length && levels[order[i]] >= level)
                {
                    i++;
                }

                Array.Reverse(order, start, i - start);
            }
        }

        return order;
    }

    /// <summary>
    /// Classes that L1 resets before separators and at the end of the text: whitespace, boundary
    /// neutrals and every embedding, override and isolate control.
    /// </summary>
    private static bool IsWhitespaceLike(BidiClass c)
        => c is BidiClass.BN or BidiClass.WS or BidiClass.LRE or BidiClass.LRO
            or BidiClass.RLE or BidiClass.RLO or BidiClass.PDF
            or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI;

    private static bool IsIsolateInitiator(BidiClass c)
        => c is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI;

    /// <summary>
    /// Classes treated as removed by X9; they are skipped when level runs are built and later copy
    /// the level of the preceding character.
    /// </summary>
    private static bool IsRemovedByX9(BidiClass c)
        => c is BidiClass.BN or BidiClass.RLE or BidiClass.LRE or BidiClass.RLO
            or BidiClass.LRO or BidiClass.PDF;

    /// <summary>P2/P3: direction of the first strong character, skipping isolates.</summary>
    private static int FirstStrong(BidiClass[] classes, int start, int end)
    {
        // Scans [start, end) skipping characters inside nested isolates; it returns 1 for R or AL,
        // 0 for L, and 0 when a paragraph separator or the end comes first, and an unmatched PDI
        // at depth 0 is ignored.
        int isolates = 0;
        for (int i = start; i < end; i++)
        {
            BidiClass c = classes[i];
            if (IsIsolateInitiator(c))
            {
                isolates++;
            }
            else if (c == BidiClass.PDI)
            {
                if (isolates > 0)
                {
                    isolates--;
                }
            }
            else if (isolates == 0)
            {
                if (c == BidiClass.L)
                {
                    return 0;
                }

                if (c is BidiClass.R or BidiClass.AL)
                {
                    return 1;
                }

                if (c == BidiClass.B)
                {
                    break;
                }
            }
        }

        return 0;
    }

    private static int MatchingPdi(BidiClass[] classes, int initiator)
    {
        // Finds the PDI that closes the initiator at the given index while counting nested
        // initiators; it returns -1 if a paragraph separator or the end of the text comes first.
        int depth = 1;
        for (int i = initiator + 1; i < classes.Length; i++)
        {
            if (IsIsolateInitiator(classes[i]))
            {
                depth++;
            }
            else if (classes[i] == BidiClass.PDI)
            {
                if (--depth == 0)
                {
                    return i;
                }
            }
            else if (classes[i] == BidiClass.B)
            {
                break;
            }
        }

        return -1;
    }

    /// <summary>X1-X8: explicit embedding/override/isolate handling.</summary>
    private static void Explicit(BidiClass[] original, BidiClass[] types, byte[] levels, int baseLevel)
    {
        // Each entry holds a level, the class forced on following characters (null for none) and
        // whether an isolate pushed it; the bottom entry holds the paragraph level and no branch
        // pops it.
        var stack = new Stack<(int Level, BidiClass? Override, bool Isolate)>();
        stack.Push((baseLevel, null, false));
        // The overflow counters record pushes that exceeded MaxDepth so their PDF or PDI can be
        // consumed without popping; validIsolates counts isolate entries actually on the stack.
        int overflowIsolates = 0;
        int overflowEmbeddings = 0;
        int validIsolates = 0;

        for (int i = 0; i < original.Length; i++)
        {
            BidiClass current = original[i];
            (int Level, BidiClass? Override, bool Isolate) top = stack.Peek();
            switch (current)
            {
                case BidiClass.LRE or BidiClass.RLE or BidiClass.LRO or BidiClass.RLO:
                {
                    // RTL takes the next odd level and LTR the next even one: from level 0, RLE
                    // gives 1 and LRE gives 2; from level 1, RLE gives 3 and LRE gives 2.
                    int level = current is BidiClass.RLE or BidiClass.RLO
                        ? (top.Level + 1) | 1
                        : (top.Level + 2) & ~1;
                    // The control itself keeps the outer level; X9 later treats it as removed.
                    levels[i] = (byte)top.Level;
                    if (level <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
                    {
                        stack.Push((level, current == BidiClass.RLO ? BidiClass.R
                            : current == BidiClass.LRO ? BidiClass.L : null, false));
                    }
                    else if (overflowIsolates == 0)
                    {
                        // Embedding overflow is counted only when no isolate has overflowed, since
                        // an overflowed isolate absorbs everything up to its PDI.
                        overflowEmbeddings++;
                    }

                    break;
                }
                case BidiClass.LRI or BidiClass.RLI or BidiClass.FSI:
                {
                    // Isolate initiators take the outer level and, unlike embeddings, the outer
                    // override as their type.
                    levels[i] = (byte)top.Level;
                    if (top.Override is { } over)
                    {
                        types[i] = over;
                    }

                    bool rtl = current == BidiClass.RLI;
                    if (current == BidiClass.FSI)
                    {
                        // FSI takes its direction from the first strong character up to its
                        // matching PDI, or up to the end of the text when it has none.
                        int match = MatchingPdi(original, i);
                        rtl = FirstStrong(original, i + 1, match < 0 ? original.Length : match) == 1;
                    }

                    int level = rtl ? (top.Level + 1) | 1 : (top.Level + 2) & ~1;
                    if (level <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
                    {
                        validIsolates++;
                        stack.Push((level, null, true));
                    }
                    else
                    {
                        overflowIsolates++;
                    }

                    break;
                }
                case BidiClass.PDI:
                {
                    // A PDI matching no valid or overflowed isolate leaves the stack alone but
                    // still takes the current level.
                    if (overflowIsolates > 0)
                    {
                        overflowIsolates--;
                    }
                    else if (validIsolates > 0)
                    {
                        // Closing a valid isolate also discards the embeddings opened inside it,
                        // including overflowed ones, before popping the isolate entry.
                        overflowEmbeddings = 0;
                        while (!stack.Peek().Isolate)
                        {
                            stack.Pop();
                        }

                        stack.Pop();
                        validIsolates--;
                    }

                    // The PDI takes the level and override of the context it returns to, which
                    // puts it at its initiator's level.
                    top = stack.Peek();
                    levels[i] = (byte)top.Level;
                    if (top.Override is { } over)
                    {
                        types[i] = over;
                    }

                    break;
                }
                case BidiClass.PDF:
                    levels[i] = (byte)top.Level;
                    // A PDF inside an overflowed isolate does nothing; otherwise it first cancels
                    // an overflowed embedding, and only then pops a real embedding, never an
                    // isolate entry or the bottom entry.
                    if (overflowIsolates > 0)
                    {
                        // ignore
                    }
                    else if (overflowEmbeddings > 0)
                    {
                        overflowEmbeddings--;
                    }
                    else if (!top.Isolate && stack.Count >= 2)
                    {
                        stack.Pop();
                    }

                    break;
                case BidiClass.B:
                    // Paragraph separators return to the paragraph level regardless of open
                    // embeddings.
                    levels[i] = (byte)baseLevel;
                    break;
                case BidiClass.BN:
                    levels[i] = (byte)top.Level;
                    break;
                default:
                {
                    levels[i] = (byte)top.Level;
                    if (top.Override is { } over)
                    {
                        types[i] = over;
                    }

                    break;
                }
            }
        }
    }

    /// <summary>X10: group characters into isolating run sequences.</summary>
    private static List<List<int>> IsolatingRunSequences(
        BidiClass[] original, BidiClass[] types, byte[] levels, int baseLevel)
    {
        // Works in three steps: split the characters that are not removed into level runs, index
        // the runs by their first character, then chain each run ending in an isolate initiator to
        // the run starting at its matching PDI.
        int length = original.Length;

        // Level runs: maximal sequences of chars with the same level, joined by X9.
        var runs = new List<List<int>>();
        List<int>? run = null;
        int runLevel = -1;
        for (int i = 0; i < length; i++)
        {
            if (IsRemovedByX9(original[i]))
            {
                continue;
            }

            // Runs split only on a level change, so removed characters between two stretches at
            // the same level do not break a run.
            if (run == null || levels[i] != runLevel)
            {
                run = [];
                runs.Add(run);
                runLevel = levels[i];
            }

            run.Add(i);
        }

        // First character index -> run index, for continuation lookups.
        var runStart = new Dictionary<int, int>();
        for (int j = 0; j < runs.Count; j++)
        {
            // A matching PDI is found by text index, so the chain continues only when that PDI is
            // the first character of a run.
            runStart[runs[j][0]] = j;
        }

        var sequences = new List<List<int>>();
        var used = new bool[runs.Count];
        for (int r = 0; r < runs.Count; r++)
        {
            if (used[r])
            {
                continue;
            }

            // Skip continuation runs (those that a previous sequence absorbed).
            if (original[runs[r][0]] == BidiClass.PDI && sequences.Count > 0 && IsContinuation(original, runs, r))
            {
                // A run starting with a PDI that closes an initiator ending an earlier run belongs
                // to that earlier sequence and does not start its own.
                continue;
            }

            var sequence = new List<int>();
            int current = r;
            while (current >= 0)
            {
                used[current] = true;
                sequence.AddRange(runs[current]);
                int last = runs[current][^1];
                int next = -1;
                // Runs [a LRI] [x y] [PDI b] give the sequences [a LRI PDI b] and [x y].
                if (IsIsolateInitiator(original[last]))
                {
                    int match = MatchingPdi(original, last);
                    if (match >= 0 && runStart.TryGetValue(match, out int candidate))
                    {
                        next = candidate;
                    }
                }

                current = next;
            }

            sequences.Add(sequence);
        }

        return sequences;
    }

    /// <summary>X10: a run starting with an unmatched PDI continues an earlier sequence.</summary>
    private static bool IsContinuation(BidiClass[] original, List<List<int>> runs, int r)
    {
        int start = runs[r][0];
        for (int j = 0; j < r; j++)
        {
            int initiator = runs[j][^1];
            if (IsIsolateInitiator(original[initiator]) && MatchingPdi(original, initiator) == start)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>W1-W7, N0, N1, N2 resolution for one isolating run sequence.</summary>
    private static void ResolveSequence(
        ReadOnlySpan<int> text, BidiClass[] original, BidiClass[] types, byte[] levels,
        byte[] explicitLevels, List<int> seq, int baseLevel)
    {
        // Copies the sequence's types into t, applies W1 to W7, the bracket pairs and then N1/N2,
        // and finally raises implicit levels, writing levels and types back through seq.
        int length = seq.Count;
        if (length == 0)
        {
            return;
        }

        // Read from the first character and used as the embedding direction for the whole
        // sequence.
        int level = explicitLevels[seq[0]];
        int prevLevel = PreviousLevel(original, explicitLevels, seq[0], baseLevel);
        int lastChar = seq[^1];
        // When the sequence ends in an isolate initiator, eos compares against the paragraph level
        // instead of the following character.
        int nextLevel = IsIsolateInitiator(original[lastChar])
            ? baseLevel
            : NextLevel(original, explicitLevels, lastChar, baseLevel);
        // sos and eos are R when the higher of the two adjacent levels is odd; level 2 after a
        // preceding level 1 gives max 2, so sos is L.
        BidiClass sos = (Math.Max(prevLevel, level) & 1) == 1 ? BidiClass.R : BidiClass.L;
        BidiClass eos = (Math.Max(nextLevel, explicitLevels[lastChar]) & 1) == 1 ? BidiClass.R : BidiClass.L;

        var t = new BidiClass[length];
        for (int i = 0; i < length; i++)
        {
            t[i] = types[seq[i]];
        }

        // W1: NSM takes the previous character's type (with isolate/PDI rules).
        for (int i = 0; i < length; i++)
        {
            if (t[i] != BidiClass.NSM)
            {
                continue;
            }

            // An NSM after an isolate initiator or PDI becomes ON; at the start of the sequence it
            // takes sos.
            t[i] = i == 0
                ? sos
                : (IsIsolateInitiator(t[i - 1]) || t[i - 1] == BidiClass.PDI ? BidiClass.ON : t[i - 1]);
        }

        // W2: EN becomes AN after an Arabic letter.
        BidiClass scanState = sos;
        // scanState remembers the last strong type, starting at sos, so AL followed by 1 2 turns
        // both digits into AN.
        for (int i = 0; i < length; i++)
        {
            switch (t[i])
            {
                case BidiClass.L or BidiClass.R or BidiClass.AL:
                    scanState = t[i];
                    break;
                case BidiClass.EN when scanState == BidiClass.AL:
                    t[i] = BidiClass.AN;
                    break;
            }
        }

        // W3: AL becomes R.
        for (int i = 0; i < length; i++)
        {
            if (t[i] == BidiClass.AL)
            {
                t[i] = BidiClass.R;
            }
        }

        // W4: separators between numbers join them.
        for (int i = 1; i < length - 1; i++)
        {
            // Only a single separator between two numbers of the same kind joins them: ES joins
            // only EN, while CS joins EN or AN, so 1,2 joins but 1,,2 does not.
            if (t[i] == BidiClass.ES && t[i - 1] == BidiClass.EN && t[i + 1] == BidiClass.EN)
            {
                t[i] = BidiClass.EN;
            }
            else if (t[i] == BidiClass.CS && t[i - 1] == t[i + 1]
                     && (t[i - 1] == BidiClass.EN || t[i - 1] == BidiClass.AN))
            {
                t[i] = t[i - 1];
            }
        }

        // W5: number terminators adjacent to EN become EN.
        for (int i = 0; i < length; i++)
        {
            if (t[i] != BidiClass.ET)
            {
                continue;
            }

            // A whole run of ET becomes EN when either side touches EN, so in $$5 both $ become
            // EN; i then skips past the run.
            int end = i;
            while (end < length && t[end] == BidiClass.ET)
            {
                end++;
            }

            if ((i > 0 && t[i - 1] == BidiClass.EN) || (end < length && t[end] == BidiClass.EN))
            {
                for (int j = i; j < end; j++)
                {
                    t[j] = BidiClass.EN;
                }
            }

            i = end - 1;
        }

        // W6: remaining separators and terminators become ON.
        for (int i = 0; i < length; i++)
        {
            if (t[i] is BidiClass.ES or BidiClass.ET or BidiClass.CS)
            {
                t[i] = BidiClass.ON;
            }
        }

        // W7: EN after (strong) L becomes L.
        scanState = sos;
        // The same scan as W2, but only L and R count, since W3 turned AL into R; EN after L
        // becomes L, while EN after R stays EN.
        for (int i = 0; i < length; i++)
        {
            switch (t[i])
            {
                case BidiClass.L or BidiClass.R:
                    scanState = t[i];
                    break;
                case BidiClass.EN when scanState == BidiClass.L:
                    t[i] = BidiClass.L;
                    break;
            }
        }

        // N0: paired brackets (BD16).
        PairedBrackets(text, original, seq, t, level, sos);

        // N1/N2: neutrals between strongs.
        static bool IsNeutral(BidiClass c)
            => c is BidiClass.B or BidiClass.S or BidiClass.WS or BidiClass.ON
                or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI;

        // For N1, EN and AN count as R; neighbours are never neutral here, because neutral runs
        // are scanned to their ends.
        static BidiClass Strong(BidiClass c) => c switch
        {
            BidiClass.EN or BidiClass.AN => BidiClass.R,
            _ => c,
        };

        // em resolves a neutral run whose two sides disagree (N2): at level 0, R ON L turns the ON
        // into L, while R ON R turns it into R.
        BidiClass em = (level & 1) == 1 ? BidiClass.R : BidiClass.L;
        for (int i = 0; i < length; i++)
        {
            if (!IsNeutral(t[i]))
            {
                continue;
            }

            int end = i;
            while (end < length && IsNeutral(t[end]))
            {
                end++;
            }

            BidiClass before = i == 0 ? sos : Strong(t[i - 1]);
            BidiClass after = end == length ? eos : Strong(t[end]);
            BidiClass resolved = before == after ? before : em;
            for (int j = i; j < end; j++)
            {
                t[j] = resolved;
            }

            i = end - 1;
        }

        // I1/I2: write back implicit levels.
        for (int i = 0; i < length; i++)
        {
            int idx = seq[i];
            // On even levels R rises by one and EN or AN by two; on odd levels L, EN and AN rise
            // by one, so at level 0 an AN goes to 2 and at level 1 an L goes to 2.
            int lv = levels[idx];
            if ((lv & 1) == 0)
            {
                if (t[i] == BidiClass.R)
                {
                    lv++;
                }
                else if (t[i] is BidiClass.EN or BidiClass.AN)
                {
                    lv += 2;
                }
            }
            else if (t[i] is BidiClass.L or BidiClass.EN or BidiClass.AN)
            {
                lv++;
            }

            // Levels are clamped to 126, one above MaxDepth, and the resolved type is stored back
            // into types.
            levels[idx] = (byte)Math.Min(lv, 126);
            types[idx] = t[i];
        }
    }

    /// <summary>N0: pair- and directionally-matched brackets inside a sequence.</summary>
    private static void PairedBrackets(
        ReadOnlySpan<int> text, BidiClass[] original, List<int> seq, BidiClass[] types,
        int level, BidiClass sos)
    {
        // BD16: find matching bracket pairs, at most 63 open brackets per stack.
        var stack = new List<(int CanonicalClose, int Index)>();
        // Both lists hold positions within the sequence rather than text indices; only ON
        // characters listed by the bracket table are candidates, and an opener pushes its
        // canonical closing code point.
        var pairs = new List<(int Open, int Close)>();
        for (int i = 0; i < seq.Count; i++)
        {
            if (types[i] != BidiClass.ON)
            {
                continue;
            }

            int cp = text[seq[i]];
            // When UnicodeTables.Bracket returns no value for the code point, the character is not
            // a bracket and is skipped.
            if (UnicodeTables.Bracket(cp) is not var (canonical, isOpen))
            {
                continue;
            }

            if (isOpen)
            {
                if (stack.Count >= 63)
                {
                    // Pairing stops entirely once 63 openers are pending; the pairs already found
                    // are still resolved.
                    break;
                }

                stack.Add((canonical, i));
            }
            else
            {
                // A closer matches the nearest pending opener with the same canonical closer and
                // discards every opener above it; these two code points are accepted as
                // interchangeable, and a closer with no match is ignored.
                for (int s = stack.Count - 1; s >= 0; s--)
                {
                    (int close, int openIndex) = stack[s];
                    if (close == cp || (close == 0x3009 && cp == 0x232A) || (close == 0x232A && cp == 0x3009))
                    {
                        pairs.Add((openIndex, i));
                        stack.RemoveRange(s, stack.Count - s);
                        break;
                    }
                }
            }
        }

        // Pairs are handled by opening position, so an outer pair is resolved before the inner
        // pairs whose context scan reads it.
        pairs.Sort((a, b) => a.Open.CompareTo(b.Open));

        static BidiClass StrongOf(BidiClass c) => c switch
        {
            BidiClass.L => BidiClass.L,
            BidiClass.R or BidiClass.AL or BidiClass.EN or BidiClass.AN => BidiClass.R,
            _ => BidiClass.ON,
        };

        BidiClass embedding = (level & 1) == 1 ? BidiClass.R : BidiClass.L;
        foreach ((int open, int close) in pairs)
        {
            // N0b/N0c: look for strong type matching the embedding direction.
            bool encloses = false;
            bool opposite = false;
            // Only types strictly between the brackets count, with EN and AN treated as R.
            for (int k = open + 1; k < close; k++)
            {
                BidiClass strong = StrongOf(types[k]);
                if (strong == BidiClass.ON)
                {
                    continue;
                }

                if (strong == embedding)
                {
                    encloses = true;
                }
                else
                {
                    opposite = true;
                }
            }

            // When no strong type lies inside, the brackets keep their types for N1/N2.
            BidiClass? newType = null;
            if (encloses)
            {
                newType = embedding;
            }
            else if (opposite)
            {
                // Establishing context: look before the opening bracket.
                BidiClass context = sos;
                // The context is the nearest strong type before the opener within the sequence,
                // falling back to sos.
                for (int k = open - 1; k >= 0; k--)
                {
                    BidiClass strong = StrongOf(types[k]);
                    if (strong != BidiClass.ON)
                    {
                        context = strong;
                        break;
                    }
                }

                newType = context != embedding ? context : embedding;
            }

            if (newType is { } resolved)
            {
                types[open] = types[close] = resolved;
                // NSMs directly after either bracket are found by original class, since W1 already
                // rewrote their types, and they take the bracket's new type.
                for (int k = open + 1; k < seq.Count && original[seq[k]] == BidiClass.NSM; k++)
                {
                    types[k] = resolved;
                }

                for (int k = close + 1; k < seq.Count && original[seq[k]] == BidiClass.NSM; k++)
                {
                    types[k] = resolved;
                }
            }
        }
    }

    /// <summary>
    /// Level of the nearest character before index that X9 does not remove, or the paragraph level
    /// at the start; used for sos.
    /// </summary>
    private static int PreviousLevel(BidiClass[] original, byte[] levels, int index, int baseLevel)
    {
        for (int i = index - 1; i >= 0; i--)
        {
            if (!IsRemovedByX9(original[i]))
            {
                return levels[i];
            }
        }

        return baseLevel;
    }

    /// <summary>
    /// Level of the nearest character after index that X9 does not remove, or the paragraph level
    /// at the end; used for eos.
    /// </summary>
    private static int NextLevel(BidiClass[] original, byte[] levels, int index, int baseLevel)
    {
        for (int i = index + 1; i < original.Length; i++)
        {
            if (!IsRemovedByX9(original[i]))
            {
                return levels[i];
            }
        }

        return baseLevel;
    }
}
