/*
 * Checks that ProductBarcodeLookup answers a code from the custom barcode file before trying any
 * market, and records each source it consults in the list passed in. The test points the static
 * CustomBarcodeManager.FilePath at a temporary file and restores it in finally, which is why this
 * class shares a collection.
 */
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests;

// Comparte CustomBarcodeManager.FilePath (estático) con StockCustomBarcodeTests: no corren a la vez.
[Collection("CustomBarcodeFile")]
public class StockCodigoExternoTests
{
    [Fact]
    public async Task CodigoPersonalizado_SeResuelveSinSalirALosMercados()
    {
        var anterior = CustomBarcodeManager.FilePath;
        var path = Path.Combine(Path.GetTempPath(), $"stock-lookup-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new[] { new CustomBarcode("2000001", "Pan casero", 1200m, true) }));
        CustomBarcodeManager.FilePath = path;
        try
        {
            var fuentes = new List<string>();
            // The spaces around the code are ignored, and fuentes collects every source tried.
            var hit = await ProductBarcodeLookup.LookupAsync(" 2000001 ", fuentes, CancellationToken.None);

            Assert.Equal(ProductBarcodeLookup.FuenteCodigosPersonalizados, hit.Source);
            Assert.Equal("Pan casero", hit.Articulo);
            Assert.Equal("kg", hit.UnidadMedida);
            // Only the custom source appears, so no market was queried.
            Assert.Equal(new[] { ProductBarcodeLookup.FuenteCodigosPersonalizados }, fuentes);

            // Un código demasiado corto no se busca en ninguna fuente.
            fuentes.Clear();
            Assert.Null(await ProductBarcodeLookup.LookupAsync("123", fuentes, CancellationToken.None));
            Assert.Empty(fuentes);
        }
        finally
        {
            // Restore the shared path first, so other tests never see the deleted file.
            CustomBarcodeManager.FilePath = anterior;
            File.Delete(path);
        }
    }
}
