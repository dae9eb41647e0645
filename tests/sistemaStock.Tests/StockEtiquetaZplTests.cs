/*
 * Covers two pieces. ZplBackend builds a label as ZPL text, converting the width and length from
 * millimetres to printer dots. LabelPrintHistoryStore records which selected rows were printed, at
 * what price and under a scope given by a delegate, in a JSON file that a second store instance
 * reads back to decide on reprints.
 */
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests;

public class StockEtiquetaZplTests
{
    /// <summary>
    /// Runs only on Windows.
    /// </summary>
    [WindowsFact]
    public void Etiqueta_SeArmaEnZpl_ConElTamanoEnPuntosYElCodigoDeBarras()
    {
        // 50 x 30 mm a 203 dpi: 400 x 240 puntos.
        var zpl = new ZplBackend(203).BuildLabel(50, 30, 2, "7790000000017", "Yerba Mate", 1500m, showName: true, showPrice: true);

        // The label is wrapped in ^XA … ^XZ and ends with CRLF.
        Assert.StartsWith("^XA", zpl);
        Assert.EndsWith("^XZ\r\n", zpl);
        // 50 mm / 25.4 × 203 = 399.6 rounds to 400 dots; 30 mm gives 239.76, which rounds to 240.
        Assert.Contains("^PW400", zpl);
        Assert.Contains("^LL240", zpl);
        Assert.Contains("^BCN,", zpl);
        Assert.Contains("^FD7790000000017^FS", zpl);
        // The text is compared in upper case so the check holds whatever casing the label uses.
        Assert.Contains("YERBA MATE", zpl.ToUpperInvariant());
    }
}

public sealed class StockEtiquetaHistorialTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes; an IOException
    /// during cleanup is ignored.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("stock-etiquetas-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Historial_AnotaSoloLasFilasImpresas_YPideReimprimirCuandoCambiaElPrecio()
    {
        var path = Path.Combine(_dir, "etiquetas.json");
        // The delegate gives the scope "local", and the records are kept per scope.
        var historial = new sistemaStock.Services.LabelPrintHistoryStore(path, () => "local");
        // This row is selected with one copy at 100.004, the price that gets recorded.
        var impresa = new sistemaStock.Ventanas.CustomBarcodeControl.BarcodeItemVM("7790000000017", "Yerba", 100.004m, 21m, false, productId: 7, loadThumbnail: false)
        {
            IsSelected = true,
            Copies = 1
        };
        var sinMarcar = new sistemaStock.Ventanas.CustomBarcodeControl.BarcodeItemVM("7790000000024", "Azúcar", 80m, 21m, false, productId: 8, loadThumbnail: false);

        // Only the selected row is recorded; sinMarcar is passed in but left out.
        historial.RecordPrinted(new[] { impresa, sinMarcar });

        // Otro proceso lee el mismo archivo: el precio se compara al centavo.
        var otro = new sistemaStock.Services.LabelPrintHistoryStore(path, () => "local");
        // 100.001 and 100.004 are both 100.00 to the cent, so no reprint; at 110 a reprint is
        // needed.
        Assert.False(otro.NeedsReprint(new sistemaStock.Ventanas.CustomBarcodeControl.BarcodeItemVM("7790000000017", "Yerba", 100.001m, 21m, false, productId: 7, loadThumbnail: false)));
        Assert.True(otro.NeedsReprint(new sistemaStock.Ventanas.CustomBarcodeControl.BarcodeItemVM("7790000000017", "Yerba", 110m, 21m, false, productId: 7, loadThumbnail: false)));
        // A row never recorded always asks for a reprint.
        Assert.True(otro.NeedsReprint(sinMarcar));
        // A store with another scope finds no record for the same row.
        Assert.Null(new sistemaStock.Services.LabelPrintHistoryStore(path, () => "otra-sucursal").Find(impresa));
    }
}
