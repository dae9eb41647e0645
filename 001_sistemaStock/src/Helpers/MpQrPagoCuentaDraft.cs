using System.Text.Json;

namespace sistemaStock.Helpers;

/// <summary>
/// Business inputs that define a PagoACuenta intent, stored as the local checkout draft.
/// PagoACuenta requires an identified client, so ClienteId/ClienteNombre always describe
/// that client.
/// </summary>
public sealed class MpQrPagoCuentaDraft
{
    /// <summary>
    /// Version is serialized with the draft; it defaults to "1" when a new draft is created.
    /// </summary>
    public string Version { get; set; } = "1";
    public string OperationId { get; set; } = string.Empty;
    public int ClienteId { get; set; }
    public string ClienteNombre { get; set; } = string.Empty;
    public decimal ImportePesos { get; set; }
    public string Descripcion { get; set; } = "Pago a cuenta";
    public DateTime FechaLocal { get; set; }
    public int SucursalId { get; set; }

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Blank input and invalid JSON both yield null; other exceptions still propagate to the
    /// caller.
    /// </summary>
    public static MpQrPagoCuentaDraft? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<MpQrPagoCuentaDraft>(json); }
        catch (JsonException) { return null; }
    }
}
