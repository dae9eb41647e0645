using System.Text.Json.Serialization;

namespace sistemaStock.Helpers;

/// <summary>Cuerpo de la consulta de licencia completa (check/activate) al servidor de licencias.</summary>
internal sealed class LicenseValidationRequest
{
    [JsonPropertyName("key")] public string Key { get; init; } = string.Empty;
    [JsonPropertyName("mode")] public string Mode { get; init; } = "check";
    [JsonPropertyName("device_id")] public string DeviceId { get; init; } = string.Empty;
    [JsonPropertyName("device_label")] public string DeviceLabel { get; init; } = string.Empty;
    [JsonPropertyName("app_version")] public string AppVersion { get; init; } = string.Empty;
    [JsonPropertyName("update_channel")] public string UpdateChannel { get; init; } = string.Empty;
    [JsonPropertyName("business_name")] public string BusinessName { get; init; } = string.Empty;
    [JsonPropertyName("legal_name")] public string LegalName { get; init; } = string.Empty;
    [JsonPropertyName("cloud_alias")] public string CloudAlias { get; init; } = string.Empty;

    public static LicenseValidationRequest Build(
        string key, bool activate, string deviceId, string deviceLabel, string appVersion, string updateChannel,
        string? businessName, string? legalName, string? cloudAlias) => new()
    {
        Key = (key ?? string.Empty).Trim(),
        Mode = activate ? "activate" : "check",
        DeviceId = deviceId ?? string.Empty,
        DeviceLabel = deviceLabel ?? string.Empty,
        AppVersion = appVersion ?? string.Empty,
        UpdateChannel = updateChannel ?? string.Empty,
        BusinessName = (businessName ?? string.Empty).Trim(),
        LegalName = (legalName ?? string.Empty).Trim(),
        CloudAlias = (cloudAlias ?? string.Empty).Trim()
    };
}
