/*
 * Immutable records for a JSON exchange with a signing endpoint: a request describing a file,
 * responses carrying URLs and a key, plus plain result and credential holders.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace sistemaStock.Services
{
    /// <summary>
    /// JsonPropertyName fixes the camelCase wire names, so renaming a C# property leaves the JSON
    /// unchanged.
    /// </summary>
    public record CloudImageSignRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("fileName")] string FileName,
        [property: System.Text.Json.Serialization.JsonPropertyName("contentType")] string ContentType,
        [property: System.Text.Json.Serialization.JsonPropertyName("contentLength")] long ContentLength);

    public record CloudImageSignResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("uploadUrl")] string UploadUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("fileUrl")] string FileUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("key")] string Key);

    public record CloudImageResolveResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("fileUrl")] string FileUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("key")] string Key);

    /// <summary>
    /// Has no JSON attributes, unlike the wire records above.
    /// </summary>
    public record CloudImageUploadResult(string FileUrl, string UploadUrl, string Key);

    public record CloudImageCredentials(string SignEndpoint, string ApiKey);
}
