using CydeVan.Objects;

namespace CydeVan.IO;

/// <summary>Encrypts strings and stream data of indirect objects on write.</summary>
internal interface IObjectEncryptor
{
    byte[] EncryptString(byte[] data, int objectNumber, int generation);

    byte[] EncryptStream(byte[] data, int objectNumber, int generation, PdfStream stream);
}

/// <summary>Decrypts strings and stream data of indirect objects on read.</summary>
internal interface IObjectDecryptor
{
    byte[] DecryptString(byte[] data, int objectNumber, int generation);

    byte[] DecryptStream(byte[] data, int objectNumber, int generation, PdfStream stream);
}

/// <summary>Looks up the object an indirect reference points to.</summary>
internal interface IPdfObjectResolver
{
    PdfObject? ResolveReference(PdfReference reference);
}

/// <summary>Kinds of token produced by <see cref="PdfLexer"/>.</summary>
internal enum TokenKind
{
    Eof,
    Integer,
    Real,
    String,
    HexString,
    Name,
    Keyword,
    ArrayStart,
    ArrayEnd,
    DictStart,
    DictEnd,
    BraceOpen,
    BraceClose,
}

internal enum XrefEntryType
{
    Free,
    InUse,
    Compressed,
}
