/*
 * Covers the purchase-invoice pipeline. GeminiInvoiceParser turns the model's fenced JSON into a
 * factura, and InvoicePostProcessor attaches catalog matches and the file name and reconciles the
 * total. InvoiceDuplicateRegistry keeps confirmed invoices in a JSON file,
 * InvoiceDiscountAllocator turns discount lines into a cost factor, and InvoiceFileSelection
 * decides how several chosen files are processed.
 */
using System.Linq;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Ingreso de una factura de compra leída por la IA: el JSON del modelo, la asociación con el
    /// catálogo, la conciliación del total y el reparto de los descuentos sobre el costo.
    /// </summary>
    public class AiInvoiceIngestTests
    {
        /// <summary>
        /// Model reply wrapped in a json code fence. The first item has a null subtotal, the second
        /// gives quantity and price as strings with a null code, and the third is a discount line.
        /// </summary>
        private const string RespuestaModelo = "```json\n{\"proveedor\":\"Distribuidora Sur\",\"numero\":\"0001-00001234\",\"fecha\":\"2026-11-30\",\"total\":1800," +
            "\"items\":[{\"codigo\":\"7790001\",\"descripcion\":\"Yerba 1kg\",\"cantidad\":10,\"precio_unitario\":150,\"subtotal\":null,\"es_descuento\":false}," +
            "{\"codigo\":null,\"descripcion\":\"Galletitas\",\"cantidad\":\"5\",\"precio_unitario\":\"100\",\"subtotal\":500}," +
            "{\"descripcion\":\"Bonificación\",\"cantidad\":1,\"precio_unitario\":200,\"subtotal\":200,\"es_descuento\":true}]}\n```";

        [Fact]
        public void FacturaLeidaSeAsociaYConcilia()
        {
            var factura = GeminiInvoiceParser.ParseJson(RespuestaModelo);
            var yerba = new Producto { Id = 7, Articulo = "Yerba Playadito 1kg", CodigoBarra = "7790001" };
            var matches = new[] { new InvoiceProductMatch(yerba, "EAN"), new InvoiceProductMatch(null, "ninguno") };

            // 0.05 is passed as the tolerance for reconciling the summed lines against the printed
            // total.
            InvoicePostProcessor.Apply(factura, matches, "factura.pdf", 0.05m);

            Assert.Equal("Distribuidora Sur", factura.Proveedor);
            Assert.Equal(3, factura.Items.Count);
            // The null subtotal is computed as 10 × 150 = 1500.
            Assert.Equal(1500m, factura.Items[0].Subtotal);
            Assert.Equal(7, factura.Items[0].Producto!.Id);
            // The matched product is a copy, not the catalog instance itself.
            Assert.NotSame(yerba, factura.Items[0].Producto);
            // With no match, the item still gets a product named after the line's description.
            Assert.Equal("Galletitas", factura.Items[1].Producto!.Articulo);
            Assert.True(factura.Items[2].EsDescuento);
            // 1500 + 500 - 200 = 1800, el total impreso.
            Assert.False(factura.TotalNoConcilia);
            Assert.Equal("factura.pdf", factura.Archivo);
        }

        [Fact]
        public void FacturaConfirmadaNoBorraElRegistroConUnaEntradaDaniada()
        {
            var carpeta = Directory.CreateTempSubdirectory("facturas-");
            try
            {
                var ruta = Path.Combine(carpeta.FullName, "facturas-compra-confirmadas.json");
                // The second entry has an unparseable ConfirmadaEn ("ayer") beside a valid one.
                File.WriteAllText(ruta, "[{\"Proveedor\":\"Distribuidora Sur\",\"Numero\":\"0001-00001234\",\"ConfirmadaEn\":\"2026-11-30T10:00:00\"}," +
                    "{\"Proveedor\":\"Lacteos del Sur\",\"Numero\":\"0002-00000077\",\"ConfirmadaEn\":\"ayer\"}]");
                var registro = new InvoiceDuplicateRegistry(ruta);

                // Recording rewrites the file, and the valid earlier entry must survive it.
                registro.Record("Almacen Norte", "0003-00000001", null);

                // "1-1234" finds "0001-00001234", so leading zeros in both parts are ignored when
                // comparing numbers.
                Assert.NotNull(registro.Find("Distribuidora Sur", "1-1234", null));
                Assert.NotNull(registro.Find("Almacen Norte", "0003-00000001", null));
            }
            finally
            {
                carpeta.Delete(true);
            }
        }

        [Fact]
        public void TotalQueNoConciliaSeAvisa()
        {
            var factura = GeminiInvoiceParser.ParseJson(RespuestaModelo);
            // The printed total is raised to 2500 while the lines still add up to 1800.
            factura.Total = 2500m;

            factura.ActualizarConciliacion(0.05m);

            Assert.True(factura.TotalNoConcilia);
            // Commas are turned into dots so the check holds whichever group separator the culture
            // uses.
            Assert.Contains("1.800", factura.TotalAviso.Replace(",", "."));
        }

        [Fact]
        public void RespuestaSinJsonEsUnError()
        {
            var ex = Assert.Throws<System.InvalidOperationException>(() => GeminiInvoiceParser.ParseJson("No puedo leer la imagen."));
            Assert.Contains("no devolvió los datos de la factura", ex.Message);
        }

        [Fact]
        public void DescuentosSeRepartenSobreElCosto()
        {
            var items = new[]
            {
                new FacturaCompraItem { Subtotal = 800m },
                new FacturaCompraItem { Subtotal = 200m },
                new FacturaCompraItem { Subtotal = 100m, EsDescuento = true },
            };

            // Goods add 800 + 200 = 1000 and the discount is 100, so cost is multiplied by 900 /
            // 1000 = 0.9; with no discount, the factor is 1.
            Assert.Equal(0.9m, InvoiceDiscountAllocator.CostFactor(items));
            Assert.Equal(1m, InvoiceDiscountAllocator.CostFactor(items.Take(2)));
            // A 300 discount on 200 of goods would leave a negative cost, so there is no factor.
            Assert.Null(InvoiceDiscountAllocator.CostFactor(new[] { items[1], new FacturaCompraItem { Subtotal = 300m, EsDescuento = true } }));
        }

        [Fact]
        public void VariasImagenesSePreguntanYSeOrdenanPorNumero()
        {
            var imagenes = new[] { @"C:\f\pagina10.jpg", @"C:\f\pagina2.jpg", @"C:\f\pagina1.png" };

            // A set of only images prompts whether they are pages of one invoice. A PDF mixed with
            // an image sends each file on its own.
            Assert.Equal(InvoiceFileSelection.Plan.AskSamePages, InvoiceFileSelection.Classify(imagenes));
            Assert.Equal(InvoiceFileSelection.Plan.EachSeparately, InvoiceFileSelection.Classify(new[] { @"C:\f\a.pdf", @"C:\f\b.jpg" }));
            // Numbers in names sort by value, so pagina2 comes before pagina10 whatever the
            // extension.
            Assert.Equal(new[] { @"C:\f\pagina1.png", @"C:\f\pagina2.jpg", @"C:\f\pagina10.jpg" }, InvoiceFileSelection.NaturalOrder(imagenes));
        }
    }
}
