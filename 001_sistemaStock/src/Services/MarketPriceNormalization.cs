/*
 * Prepares a market offer for comparison in pesos. Offers that fail the Uruguay confirmation check
 * are marked not comparable, and peso offers pass unchanged. All other offers are converted with a
 * BROU USD-to-UYU quote, but only when that quote is current and validates.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Converts confirmed Uruguay offers priced in dollars to pesos; any other offer is marked as not comparable.
/// </summary>
internal static class MarketPriceNormalization
{
    internal static ResultadoMarket NormalizeUruguay(
        ResultadoMarket offer, string code, CotizacionCambio? quote)
    {
        if (!MarketComparisonPolicy.HasConfirmedUruguayOffer(offer, code))
            return offer with { IsComparable = false };
        if (offer.CurrencyCode == "UYU") return offer;
        // The quote must be requested for today's date, fetched no more than a minute ahead of the
        // UTC clock and be no older than the allowed validity window.
        if (quote == null || quote.Fuente != "BROU" || quote.MonedaOrigen != "USD" ||
            quote.MonedaDestino != "UYU" || quote.ConsultadoUtc == default ||
            quote.FechaSolicitada.Date != ArgentinaTimeHelper.Now.Date ||
            quote.ConsultadoUtc > DateTime.UtcNow.AddMinutes(1) ||
            DateTime.UtcNow - quote.ConsultadoUtc > ExchangeService.VigenciaCotizacionVigente)
            return offer with { IsComparable = false };
        try
        {
            ExchangeService.ValidarCotizacion(quote);
            // Prices are multiplied by the selling rate, so 10 at a rate of 40.5 becomes 405. The
            // original amounts and the quote details are kept in CurrencyConversion.
            return offer with
            {
                Price = offer.Price * quote.TasaVenta,
                OriginalPrice = offer.OriginalPrice == null
                    ? null
                    : offer.OriginalPrice.Value * quote.TasaVenta,
                CurrencyCode = "UYU",
                CurrencyConversion = new MarketPriceConversion(
                    "USD", offer.Price, offer.OriginalPrice, quote.TasaVenta,
                    quote.Fuente, quote.ConsultadoUtc, quote.FechaEfectiva)
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or OverflowException)
        {
            return offer with { IsComparable = false };
        }
    }
}
