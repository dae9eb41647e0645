namespace sistemaStock.Models;

/// <summary>Payload de POST session: alta de sesión con la licencia, el dispositivo y el dataset.</summary>
public sealed class PointSessionRequestDto
{
    public string LicenseKey { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DatasetId { get; set; } = string.Empty;
}
