/*
 * Covers how Uruguayan offers priced in dollars are converted to pesos with a BROU quote and when
 * they become comparable. Converted offers keep their original price. An offer with no usable
 * quote or the wrong code is marked not comparable, and an offer already in pesos comes back
 * untouched.
 */
using System;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Precios de Uruguay en dólares llevados a pesos con la cotización BROU del día, y qué ofertas
    /// entran en la comparación.
    /// </summary>
    public class AiPriceNormalizationTests
    {
        /// <summary>
        /// Every offer built here reports this code as its matched code, so by default it agrees
        /// with the requested code.
        /// </summary>
        private const string Gtin = "7730000000009";

        /// <summary>
        /// Builds a Uruguayan offer with a fixed description, URL and public general-unit price
        /// basis. Only the currency and price change from test to test.
        /// </summary>
        private static ResultadoMarket OfertaUy(string moneda, decimal precio) => new(
            precio, "Alimento para perros 3kg", string.Empty, "https://mundomascota.uy/products/x",
            OriginalPrice: null, CountryCode: "UY", CurrencyCode: moneda, MatchedCode: Gtin,
            Presentation: "1 unidad comercial", PriceCondition: "precio general",
            RetrievedAtUtc: DateTimeOffset.UtcNow, PriceBasis: MarketPriceBasis.PublicGeneralUnit);

        /// <summary>
        /// Builds a USD-to-UYU quote using the given sell rate. The source defaults to "BROU", and
        /// the second test sets another name to show that the source is checked.
        /// </summary>
        private static CotizacionCambio Brou(decimal tasa, string fuente = "BROU") => new()
        {
            Fuente = fuente, MonedaOrigen = "USD", MonedaDestino = "UYU", TasaVenta = tasa,
            FechaSolicitada = ArgentinaTimeHelper.Now, ConsultadoUtc = DateTime.UtcNow
        };

        [Fact]
        public void OfertaEnDolaresSePasaAPesosYSeCompara()
        {
            // 10 USD at a sell rate of 40 gives 400 UYU. The 10 is kept in CurrencyConversion so
            // the original dollar price can still be traced.
            var normalizada = MarketPriceNormalization.NormalizeUruguay(OfertaUy("USD", 10m), Gtin, Brou(40m));

            Assert.Equal(400m, normalizada.Price);
            Assert.Equal("UYU", normalizada.CurrencyCode);
            Assert.Equal(10m, normalizada.CurrencyConversion!.Price);
            Assert.True(MarketComparisonPolicy.CanCompare(normalizada, "UY", Gtin));
        }

        [Fact]
        public void SinCotizacionValidaLaOfertaNoSeCompara()
        {
            // A dollar offer with no quote, or with a quote from a source other than "BROU", is
            // not comparable.
            Assert.False(MarketPriceNormalization.NormalizeUruguay(OfertaUy("USD", 10m), Gtin, null).IsComparable);
            Assert.False(MarketPriceNormalization.NormalizeUruguay(OfertaUy("USD", 10m), Gtin, Brou(40m, "Otro")).IsComparable);
            // Otro código que el pedido tampoco es una oferta confirmada.
            Assert.False(MarketPriceNormalization.NormalizeUruguay(OfertaUy("UYU", 400m), "7790000000003", Brou(40m)).IsComparable);
            // An offer already in pesos needs no quote, and the same instance is returned, not a
            // copy.
            var enPesos = OfertaUy("UYU", 400m);
            Assert.Same(enPesos, MarketPriceNormalization.NormalizeUruguay(enPesos, Gtin, null));
        }
    }
}
