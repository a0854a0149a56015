namespace CydeVan.Text.Shaping;

/// <summary>Bidi_Class values of UAX #9.</summary>
internal enum BidiClass : byte
{
    L, R, AL, EN, ES, ET, AN, CS, NSM, BN, B, S, WS, ON,
    LRE, LRO, RLE, RLO, PDF, LRI, RLI, FSI, PDI,
}

/// <summary>The scripts the shaper tells apart; Common and Inherited take their neighbours' script.</summary>
internal enum UnicodeScript : byte
{
    Common, Inherited, Unknown,
    Latin, Greek, Cyrillic, Hebrew, Arabic,
    Devanagari, Bengali, Gurmukhi, Gujarati, Oriya, Tamil, Telugu, Kannada, Malayalam,
}

/// <summary>Indic syllabic categories as the Indic shaper matches them (fewer than 32: they are used as bit masks).</summary>
internal enum IndicCategory : byte
{
    X, C, V, N, H, ZWNJ, ZWJ, M, SM, A, Placeholder, DottedCircle, RS, Repha, Ra, CM, Symbol, CS,
}

/// <summary>Positions within an Indic syllable, in the canonical order the reordering sorts by.</summary>
internal enum IndicPosition : byte
{
    Start, RaToBecomeReph, PreM, PreC, BaseC, AfterMain, AboveC, BeforeSub, BelowC, AfterSub,
    BeforePost, PostC, AfterPost, FinalC, Smvd, End,
}
