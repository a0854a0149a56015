namespace PDFSecurityEngine;

/// <summary>
/// Product metadata shown in the banner and carried in every JSON response.
/// </summary>
public static class EngineInfo
{
    public const string Version = "0.1.0";
}
