/*
 * Checks three shared helpers. Currency codes and formatting follow the business country, export
 * path validation requires an existing folder, and the history source flags combine into one
 * value.
 */
using System.IO;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    public class DataSharedTypesTests
    {
        [Fact]
        public void CurrencyFormatter_MonedaLocalYDolar_SegunElPaisDelNegocio()
        {
            // BusinessRegion keeps the country as shared state, so the test sets it explicitly and
            // restores "AR" in finally so other tests see the same region.
            BusinessRegion.ApplyCountryCode("AR");
            Assert.Equal("ARS", CurrencyFormatter.GetDisplayCode("PES"));
            Assert.Equal("USD", CurrencyFormatter.GetDisplayCode("DOL"));
            Assert.True(CurrencyFormatter.IsLocalCurrency(null));
            Assert.True(CurrencyFormatter.IsUsdCurrency("usd"));
            // With AR, numbers use a dot for thousands and a comma for decimals. The local
            // currency gets a "$ " prefix, while the dollar gets a " USD" suffix.
            Assert.Equal("1.234,50", CurrencyFormatter.FormatNumber(1234.5m));
            Assert.Equal("1.234,50 USD", CurrencyFormatter.Format(1234.5m, "DOL"));
            Assert.Equal("$ 1.234,50", CurrencyFormatter.Format(1234.5m, "PES"));

            BusinessRegion.ApplyCountryCode("UY");
            try
            {
                // The same internal code "PES" shows a different display code once the country
                // changes.
                Assert.Equal("UYU", CurrencyFormatter.GetDisplayCode("PES"));
                // Under UY, "ARS" no longer counts as the local currency, so this check depends on
                // the country set just above.
                Assert.False(CurrencyFormatter.IsLocalCurrency("ARS"));
            }
            finally
            {
                BusinessRegion.ApplyCountryCode("AR");
            }
        }

        [Fact]
        public void ExportPathHelper_RechazaCarpetaInexistente_YAceptaUnaRutaValida()
        {
            var dir = Directory.CreateTempSubdirectory("data-export-").FullName;
            try
            {
                // A file name inside an existing folder passes, the path comes back unchanged, and
                // the error is null.
                Assert.True(ExportPathHelper.TryValidatePath(Path.Combine(dir, "stock.xlsx"), out var path, out var error));
                Assert.Null(error);
                Assert.Equal(Path.Combine(dir, "stock.xlsx"), path);

                // The parent folder does not exist, so validation fails and must give a non-blank
                // message. Whitespace-only input fails as well.
                Assert.False(ExportPathHelper.TryValidatePath(Path.Combine(dir, "no-existe", "stock.xlsx"), out _, out error));
                Assert.False(string.IsNullOrWhiteSpace(error));
                Assert.False(ExportPathHelper.TryValidatePath("  ", out _, out _));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void HistorialSources_TodasIncluyeLosTresOrigenes()
        {
            Assert.True(HistorialSources.Todas.HasFlag(HistorialSources.Ventas));
            Assert.True(HistorialSources.Todas.HasFlag(HistorialSources.Notas));
            Assert.True(HistorialSources.Todas.HasFlag(HistorialSources.Remitos));
            // Todas and All must be the same value, so either name can be used for every source.
            Assert.Equal(HistorialSources.Todas, HistorialSources.All);
        }
    }
}
