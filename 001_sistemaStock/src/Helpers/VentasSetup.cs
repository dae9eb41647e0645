/*
 * Models the sales setup checklist: the input carries what is configured and allowed, each item is
 * one step, and the state counts finished items and shows the panel while any step remains.
 */
namespace sistemaStock.Helpers;

public enum VentasSetupItemKind { NegocioNombre, NegocioDireccion, Impresora, Posnet, MercadoPago, MasIntegraciones }

public sealed record VentasSetupInput(
    string BusinessName,
    string BusinessAddress,
    string PrinterName,
    bool PointAvailable,
    MercadoPagoChargeState MercadoPago,
    bool CanEditTicketData,
    bool CanEditPrinter,
    bool CanOpenIntegrations);

public sealed record VentasSetupItem(
    VentasSetupItemKind Kind,
    bool Done,
    string Title,
    string Detail,
    string ActionText,
    bool CanAct,
    AjustesDestino Destination);

public sealed record VentasSetupState(IReadOnlyList<VentasSetupItem> Items)
{
    public int DoneCount => Items.Count(i => i.Done);
    public int Total => Items.Count;
    public bool ShowPanel => Items.Any(i => !i.Done);
    public string Header => "Terminá de preparar tus ventas";
    /// <summary>
    /// Uses the singular only for exactly one, so zero reads "0 de 6 listos".
    /// </summary>
    public string ProgressText => DoneCount == 1 ? $"1 de {Total} listo" : $"{DoneCount} de {Total} listos";
}
