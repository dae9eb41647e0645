/*
 * Checks how purchase-invoice lines are tied to catalog products by barcode, exact name or
 * similarity at or above a threshold. InvoiceProductMatcher.MatchAsync runs against a real SQLite
 * database, and InvoiceProductCatalogIndex is fed products directly. Classify decodes each match's
 * Tipo string into a kind and a score. FindSupplier is checked for supplier names.
 */
using System.Threading;
using Dapper;
using sistemaStock.Helpers;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Líneas de una factura de compra asociadas a productos del catálogo: código, nombre exacto y parecido.
    /// </summary>
    public sealed class AiInvoiceMatchingTests : IDisposable
    {
        /// <summary>
        /// Per-instance temporary folder holding the test database.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("ai-invoice-").FullName;

        public void Dispose()
        {
            // Cleared so SQLite lets go of the file before the folder is deleted.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public async Task LineasDeLaFacturaSeAsocianAProductosGuardados()
        {
            var db = new DatabaseHelper($"Data Source={Path.Combine(_dir, "stock.db")}", "SQLite");
            // Creates the schema, so the inserts below have tables to write to.
            await db.EnsureDatabaseSetupAsync();
            await using (var conn = db.GetConnection())
            {
                await conn.OpenAsync();
                await conn.ExecuteAsync("INSERT INTO Proveedores (Nombre) VALUES ('Distribuidora Sur')");
                // ProveedorPredeterminadoID 1 refers to the supplier inserted just before.
                await conn.ExecuteAsync("INSERT INTO Productos (Articulo, CodigoBarra, Cantidad, Precio, PrecioUnitario, PrecioVenta, ProveedorPredeterminadoID) VALUES ('Yerba Playadito 1kg', '7790001', 5, 100, 100, 150, 1), ('Azucar Blanca 1kg', '7790002', 5, 50, 50, 80, 1)");
            }

            // 80 is the minimum similarity accepted for a fuzzy match.
            var matches = await InvoiceProductMatcher.MatchAsync(db,
                new[] { new InvoiceProductQuery("7790001", "YERBA X 1 KG"), new InvoiceProductQuery("", "Azucar Blanca 1kg") }, 80);

            // The barcode wins even though the line's name differs from the article. The second
            // line has no code and matches by identical name.
            Assert.Equal(("Yerba Playadito 1kg", "EAN"), (matches[0].Producto?.Articulo, matches[0].Tipo));
            Assert.Equal(("Azucar Blanca 1kg", "exacto"), (matches[1].Producto?.Articulo, matches[1].Tipo));
            // Spaces around the code are trimmed before the lookup.
            Assert.Equal("Azucar Blanca 1kg", (await InvoiceProductMatcher.FindCodeAsync(db, " 7790002 "))?.Articulo);
        }

        [Fact]
        public void LineasSeAsocianPorCodigoNombreYParecido()
        {
            var lineas = new[]
            {
                new InvoiceProductQuery(" 7790000000011 ", "YERBA X 1 KG"),
                new InvoiceProductQuery("", "Azucar Blanca 1kg"),
                new InvoiceProductQuery(null!, "Fideos Tallarin 500g"),
                new InvoiceProductQuery("", "Detergente limon 750ml")
            };
            // The index takes the invoice lines first, then catalog products are added one by one
            // with id, code and name.
            var indice = new InvoiceProductCatalogIndex(lineas);
            indice.Add(11, "7790000000011", "Yerba Mate Suave 1kg");
            indice.Add(12, "7790000000028", "Azucar Blanca 1kg");
            indice.Add(13, "7790000000035", "Fideos Tallarines 500g");

            var matches = indice.Select(80, CancellationToken.None);

            Assert.Equal((11, InvoiceMatchKind.Ean), (matches[0].Id, InvoiceProductMatcher.Classify(matches[0].Tipo).Kind));
            Assert.Equal((12, InvoiceMatchKind.ExactName), (matches[1].Id, InvoiceProductMatcher.Classify(matches[1].Tipo).Kind));
            var fuzzy = InvoiceProductMatcher.Classify(matches[2].Tipo);
            // Tallarin versus Tallarines scores at least 80.
            Assert.Equal((13, InvoiceMatchKind.Fuzzy), (matches[2].Id, fuzzy.Kind));
            Assert.True(fuzzy.Score >= 80);
            // Nothing in the catalog resembles the detergent, so that line stays unmatched.
            Assert.Equal(InvoiceMatchKind.None, InvoiceProductMatcher.Classify(matches[3].Tipo).Kind);
        }

        [Fact]
        public void ProveedorSeReconoceExactoOParecido()
        {
            var proveedores = new[] { new Proveedor { Id = 1, Nombre = "Distribuidora Norte S.A." }, new Proveedor { Id = 2, Nombre = "Lácteos del Sur" } };

            // Upper case and the missing accent still give an exact match with "Lácteos del Sur".
            // An unrelated name gets no exact match.
            Assert.Equal(2, InvoiceProductMatcher.FindSupplier("LACTEOS DEL SUR", proveedores).Exact?.Id);
            Assert.Null(InvoiceProductMatcher.FindSupplier("Ferretería Centro", proveedores).Exact);
        }
    }
}
