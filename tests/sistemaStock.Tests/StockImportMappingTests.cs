/*
 * Tests the import column memory, which learns from the difference between the mapping it showed
 * and the one the user confirmed, storing it against header text. It then reapplies that to a file
 * whose columns sit under other letters. The memory round-trips through Serialize and Parse. A CSV
 * read by ImportWorkbookReader is also checked.
 */
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests;

public class StockImportMappingTests
{
    [Fact]
    public void MemoriaDeVinculos_AprendeLaCorreccionYLaAplicaEnOtroArchivo()
    {
        // En el primer archivo el sistema vinculó "Precio" a la columna C y la persona lo cambió a D.
        var mostrado = new Dictionary<string, string> { ["Articulo"] = "A", ["Precio"] = "C", ["PrecioVenta"] = "D" };
        // Precio moved from C to D and PrecioVenta was cleared, while Articulo stayed unchanged.
        var confirmado = new Dictionary<string, string> { ["Articulo"] = "A", ["Precio"] = "D", ["PrecioVenta"] = null };
        var encabezados = new Dictionary<string, string> { ["A"] = "producto", ["C"] = "costo lista", ["D"] = "costo neto" };

        var memoria = ImportMappingMemory.Parse(null);
        // Learn returns true because something changed; the later Count of 2 matches the two
        // changed fields.
        Assert.True(memoria.Learn(mostrado, confirmado, encabezados));
        // Reparsing the serialized text shows the learned links survive storage.
        var guardada = ImportMappingMemory.Parse(memoria.Serialize());

        // En otro archivo "costo neto" está en la columna B y el sistema había puesto Precio en C.
        var actuales = new Dictionary<string, string> { ["Articulo"] = "A", ["Precio"] = "C", ["PrecioVenta"] = "B" };
        var otros = new Dictionary<string, string> { ["A"] = "producto", ["B"] = "costo neto", ["C"] = "costo lista" };
        // "costo neto" is now in B, so Precio follows it to B, and PrecioVenta is cleared again;
        // Articulo keeps A.
        var aplicados = guardada.Apply(actuales, otros);

        Assert.Equal(2, guardada.Count);
        Assert.Equal("A", aplicados["Articulo"]);
        Assert.Equal("B", aplicados["Precio"]);
        Assert.Null(aplicados["PrecioVenta"]);
    }

    [Fact]
    public void MemoriaDeVinculos_SinCambiosNoAprendeYTextoIlegibleQuedaVacia()
    {
        var vinculos = new Dictionary<string, string> { ["Articulo"] = "A" };
        // Text that isn't valid JSON gives an empty memory rather than an exception.
        var memoria = ImportMappingMemory.Parse("{no es json");

        Assert.Equal(0, memoria.Count);
        // A confirmed mapping identical to the shown one teaches nothing and returns false.
        Assert.False(memoria.Learn(vinculos, vinculos, new Dictionary<string, string> { ["A"] = "producto" }));
    }

    [Fact]
    public void LectorDeLibros_CsvConPuntoYComaYComillas()
    {
        var path = Path.Combine(Path.GetTempPath(), $"stock-import-{Guid.NewGuid():N}.csv");
        // The quoted field keeps its semicolon inside one cell, and "1500,50" stays text with its
        // comma.
        File.WriteAllText(path, "Producto;Precio\n\"Yerba; 1kg\";1500,50\n");
        try
        {
            using var workbook = ImportWorkbookReader.Open(path);
            var sheet = workbook.GetSheetAt(0);

            // Row 0 is the header, so the data starts at row 1.
            Assert.Equal("Yerba; 1kg", sheet.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("1500,50", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.False(ImportWorkbookReader.IsSupportedExtension(".pdf"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
