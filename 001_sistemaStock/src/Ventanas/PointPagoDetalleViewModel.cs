/*
 * Turns a terminal checkout row into display text: the trimmed operation number and authorization
 * code, each with a visibility flag, and an amount line whose label depends on whether the
 * terminal id is a QR target.
 */
using System.Globalization;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

public sealed class PointPagoDetalleViewModel
{
    public string NumeroOperacion { get; }
    public string CodigoAutorizacion { get; }
    public bool MostrarNumeroOperacion => !string.IsNullOrWhiteSpace(NumeroOperacion);
    public bool MostrarCodigoAutorizacion => !string.IsNullOrWhiteSpace(CodigoAutorizacion);
    public string Importe { get; }

    internal PointPagoDetalleViewModel(PointCheckoutDbRow pago)
    {
        // A null value stays null through ?.Trim, so its Mostrar flag is false.
        NumeroOperacion = pago.PaymentNumber?.Trim();
        CodigoAutorizacion = pago.AuthorizationCode?.Trim();

        var etiquetaDispositivo = MpQrCheckoutRules.IsQrTarget(pago.TerminalId) ? "QR de Mercado Pago" : "Point";
        // For example, an amount of 1234.5 renders as "1.234,50" in es-AR, followed by the row's
        // currency.
        Importe = $"Importe en {etiquetaDispositivo}: $ {pago.Amount.ToString("N2", CultureInfo.GetCultureInfo("es-AR"))} {pago.Currency}";
    }
}
