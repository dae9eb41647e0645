/*
 * Checks that CustomBarcodeManager finds entries by trimmed code and that Remove deletes by code
 * alone. The removal is written to the file, so a later Find and GetAll see it.
 */
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests;

// Comparte CustomBarcodeManager.FilePath (estático) con StockCodigoExternoTests: no corren a la vez.
[Collection("CustomBarcodeFile")]
public class StockCustomBarcodeTests
{
    [Fact]
    public void CodigosPersonalizados_BuscaPorCodigoYBorraDelArchivo()
    {
        var anterior = CustomBarcodeManager.FilePath;
        var path = Path.Combine(Path.GetTempPath(), $"stock-codigos-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new[]
        {
            new CustomBarcode("2000001", "Pan casero", 1200m, true),
            new CustomBarcode("2000002", "Facturas", 300m, false),
        }));
        CustomBarcodeManager.FilePath = path;
        try
        {
            Assert.Equal("Pan casero", CustomBarcodeManager.Find(" 2000001 ")?.Name);
            // The name and price differ from the stored entry; the removal matches on the code
            // only.
            Assert.True(CustomBarcodeManager.Remove(new CustomBarcode("2000001", "otro nombre", 0m, false)));

            Assert.Null(CustomBarcodeManager.Find("2000001"));
            Assert.Single(CustomBarcodeManager.GetAll());
            // Removing a code that isn't stored returns false.
            Assert.False(CustomBarcodeManager.Remove(new CustomBarcode("9999", "", 0m, false)));
        }
        finally
        {
            // Put back the static path so tests that run later use their own file.
            CustomBarcodeManager.FilePath = anterior;
            File.Delete(path);
        }
    }
}
