using System.Text.Json;
using System.Text.Json.Serialization;

namespace PDFSecurityEngine;

/// <summary>
/// Writes the JSON documents printed in --json mode: a PdfSecurityEngineResponse carrying either
/// the scan Result or an Error. Null members are left out, so a success has no "error" and an
/// error no "result".
/// </summary>
public sealed class JsonReportWriter
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private JsonReportWriter()
    {
    }

    public static string SerializeSuccess(PdfPreflightResult result)
    {
        var response = new PdfSecurityEngineResponse
        {
            Success = true,
            Result = result
        };

        return JsonSerializer.Serialize(response, Options);
    }

    /// <summary>
    /// Called from the error handlers in Program, so it only wraps two strings.
    /// </summary>
    public static string SerializeError(string code, string message)
    {
        var response = new PdfSecurityEngineResponse
        {
            Success = false,
            Error = new PdfSecurityEngineError
            {
                Code = code,
                Message = message
            }
        };

        return JsonSerializer.Serialize(response, Options);
    }
}
