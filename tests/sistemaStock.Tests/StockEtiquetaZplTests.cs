using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests;

public class StockEtiquetaZplTests
{
    [WindowsFact]
    public void Etiqueta_SeArmaEnZpl_ConElTamanoEnPuntosYElCodigoDeBarras()
    {
        // 50 x 30 mm a 203 dpi: 400 x 240 puntos.
        var zpl = new ZplBackend(203).BuildLabel(50, 30, 2, "7790000000017", "Yerba Mate", 1500m, showName: true, showPrice: true);

        Assert.StartsWith("^XA", zpl);
        Assert.EndsWith("^XZ\r\n", zpl);
        Assert.Contains("^PW400", zpl);
        Assert.Contains("^LL240", zpl);
        Assert.Contains("^BCN,", zpl);
        Assert.Contains("^FD7790000000017^FS", zpl);
        Assert.Contains("YERBA MATE", zpl.ToUpperInvariant());
    }
}
