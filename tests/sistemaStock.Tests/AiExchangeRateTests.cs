/*
 * Checks the rates used to convert dollar market prices into local currency. It covers parsing
 * published rate text, reading the BNA sale rate from its HTML table, and validating a quote's
 * source, currencies and precision.
 */
using System;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Cotizaciones usadas para llevar precios de mercado en dólares a moneda local.
    /// </summary>
    public class AiExchangeRateTests
    {
        [Fact]
        public void TasasPublicadasSeNormalizan()
        {
            // Surrounding spaces are trimmed, a dot before a comma acts as a thousands separator,
            // and a lone dot is the decimal point.
            Assert.True(ExchangeProviderBrou.TryParseTasa(" 1.045,20 ", out var miles));
            Assert.Equal(1045.20m, miles);
            Assert.True(ExchangeProviderBrou.TryParseTasa("40.15", out var punto));
            Assert.Equal(40.15m, punto);

            // Zero, comma-as-thousands formatting and negative rates are all rejected.
            Assert.False(ExchangeProviderBrou.TryParseTasa("0,00", out _));
            Assert.False(ExchangeProviderBrou.TryParseTasa("1,045.20", out _));
            Assert.False(ExchangeProviderBrou.TryParseTasa("-40", out _));
        }

        [Fact]
        public void VentaDelBnaConComaDecimalSeLeeSinInflar()
        {
            var html = "<table class=\"table cotizador\"><tbody><tr><td class=\"tit\">Dolar U.S.A</td>"
                + "<td class=\"dest\">1020,00</td><td class=\"dest\">1060,50</td><td>15/5/2025</td></tr></tbody></table>";

            // The second dest cell, 1060,50, is the sale rate, and its comma is read as the
            // decimal mark, so it doesn't become 106050.
            Assert.Equal(1060.50m, ExchangeService.ParseVentaBnaHtml(html, new DateTime(2025, 5, 15)));
        }

        [Fact]
        public void CotizacionSeValidaPorFuenteMonedaYPrecision()
        {
            var brou = new CotizacionCambio { Fuente = "BROU", MonedaOrigen = "USD", MonedaDestino = "UYU", TasaVenta = 40.15m, ConsultadoUtc = DateTime.UtcNow };
            // The accepted quote is BROU from USD to UYU with two decimals. The three rejected
            // ones change the destination, the source, and add a third decimal, in that order.
            ExchangeService.ValidarCotizacion(brou);

            Assert.Throws<InvalidOperationException>(() => ExchangeService.ValidarCotizacion(new CotizacionCambio { Fuente = "BROU", MonedaOrigen = "USD", MonedaDestino = "ARS", TasaVenta = 40.15m }));
            Assert.Throws<InvalidOperationException>(() => ExchangeService.ValidarCotizacion(new CotizacionCambio { Fuente = "Otro", MonedaOrigen = "USD", MonedaDestino = "UYU", TasaVenta = 40.15m }));
            Assert.Throws<InvalidOperationException>(() => ExchangeService.ValidarCotizacion(new CotizacionCambio { Fuente = "BROU", MonedaOrigen = "USD", MonedaDestino = "UYU", TasaVenta = 40.155m }));
        }
    }
}
