namespace PdfStudioPro;

/// <summary>PdfStudioPro's texts left in Italian: its UiText needs WPF, which these tests cannot load.</summary>
internal static class UiText
{
    internal static string Get(string value) => value;
}
