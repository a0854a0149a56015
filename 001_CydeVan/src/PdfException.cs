namespace CydeVan;

/// <summary>An error in a PDF document or in a request made of the library.</summary>
public class PdfException : Exception
{
    public PdfException(string message) : base(message) { }

    public PdfException(string message, Exception inner) : base(message, inner) { }

    /// <summary>
    /// Whether <paramref name="e"/> is a framework exception that damaged or hostile input can raise
    /// inside the parsers (bad index, cast, number, format, truncated data). PdfExceptions, including
    /// a wrong password, are not counted: they already tell what is wrong.
    /// </summary>
    public static bool IsUnexpectedInputError(Exception e) => e switch
    {
        PdfException => false,
        IndexOutOfRangeException or ArgumentException or InvalidCastException or ArithmeticException
            or EndOfStreamException or InvalidDataException or NullReferenceException or FormatException
            or KeyNotFoundException => true,
        ObjectDisposedException => false,
        InvalidOperationException => true,
        _ => false,
    };
}

/// <summary>The document's syntax cannot be read.</summary>
public class PdfParseException : PdfException
{
    public PdfParseException(string message) : base(message) { }

    public PdfParseException(string message, long position) : base($"{message} (at offset {position})") { }
}

/// <summary>The document is encrypted and the password (or certificate) given does not open it.</summary>
public class PdfPasswordException : PdfException
{
    public PdfPasswordException(string message) : base(message) { }
}
