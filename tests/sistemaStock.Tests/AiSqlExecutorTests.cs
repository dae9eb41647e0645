/*
 * Runs the AI's read-only query plans through AiSqlExecutor against a real DatabaseHelper on a
 * temporary SQLite file. Each test seeds two products, one in stock and one not. The tests check
 * the filtered rows, the normalized SQL text, rejection of tables and columns outside the schema,
 * and that filter values are bound as parameters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// El SQL de solo lectura de la IA sobre un DatabaseHelper con un archivo SQLite temporal.
    /// </summary>
    public sealed class AiSqlExecutorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory and its
        /// own database file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("ai-sql-").FullName;

        public void Dispose()
        {
            // Clearing the pools closes pooled connections that still hold the file open, which
            // the directory delete needs. A delete that still fails with IOException is ignored so
            // that cleanup never fails the test.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Creates the schema, then inserts Yerba/Playadito with stock 12 and Azucar/Ledesma with
        /// stock 0. Each test's expected rows depend on these two rows.
        /// </summary>
        private async Task<DatabaseHelper> OpenAsync()
        {
            var db = new DatabaseHelper($"Data Source={Path.Combine(_dir, "stock.db")}", "SQLite");
            await db.EnsureDatabaseSetupAsync();
            await using var conn = db.GetConnection();
            await conn.OpenAsync();
            await conn.ExecuteAsync("INSERT INTO Productos (Articulo, Marca, Cantidad, PrecioVenta, Precio, PrecioUnitario) VALUES ('Yerba', 'Playadito', 12, 3500, 2000, 2000), ('Azucar', 'Ledesma', 0, 1200, 700, 700)");
            return db;
        }

        [Fact]
        public async Task PlanDeLecturaDevuelveLasFilasFiltradas()
        {
            // Only Yerba has Cantidad > 0, so a single row is expected.
            var executor = new AiSqlExecutor(await OpenAsync(), new GeminiServiceSettings());
            var plan = new AiSqlQueryPlan("Productos", new[] { "Articulo", "Cantidad" },
                new[] { new AiSqlFilter("Cantidad", ">", "0") }, Limit: 5, OrderBy: "Articulo");

            var result = await executor.ExecutePlanAsync(plan);

            Assert.True(result.Success, result.Message);
            // The normalized SQL shows the plan's limit and a numbered placeholder instead of the
            // literal "0".
            Assert.Contains("LIMIT 5", result.NormalizedSql);
            Assert.Contains("@p0", result.NormalizedSql);
            var fila = Assert.Single(result.Rows!);
            Assert.Equal("Yerba", fila["Articulo"]);
        }

        [Fact]
        public async Task FiltroPorNombreMiraArticuloYMarcaSinSaltearLosDemas()
        {
            var executor = new AiSqlExecutor(await OpenAsync(), new GeminiServiceSettings());
            var conStock = new AiSqlFilter("Cantidad", ">", "0");

            // "%playadito%" appears only in Marca, yet the Articulo filter still finds Yerba. That
            // means a name filter also searches the brand.
            var porMarca = await executor.ExecutePlanAsync(new AiSqlQueryPlan("Productos", new[] { "Articulo" },
                new[] { new AiSqlFilter("Articulo", "LIKE", "%playadito%"), conStock }));
            // The Marca filter also matches Azucar through its article name, but its stock is 0.
            // The empty result shows that the stock filter still applies alongside the widened
            // name filter.
            var sinStock = await executor.ExecutePlanAsync(new AiSqlQueryPlan("Productos", new[] { "Articulo" },
                new[] { new AiSqlFilter("Marca", "LIKE", "%azucar%"), conStock }));

            Assert.True(porMarca.Success, porMarca.Message);
            Assert.Equal("Yerba", Assert.Single(porMarca.Rows!)["Articulo"]);
            Assert.True(sinStock.Success, sinStock.Message);
            Assert.Empty(sinStock.Rows!);
        }

        /// <summary>
        /// The cases are a table outside the schema, a column left out of it, and a column name
        /// with a statement appended. None of them returns rows.
        /// </summary>
        [Theory]
        [InlineData("Usuarios", "Nombre")]
        [InlineData("Productos", "ImagenKey")]
        [InlineData("Productos", "Articulo; DELETE FROM Productos")]
        public async Task TablasYColumnasFueraDelEsquemaSeRechazan(string tabla, string columna)
        {
            var executor = new AiSqlExecutor(await OpenAsync(), new GeminiServiceSettings());

            var result = await executor.ExecutePlanAsync(new AiSqlQueryPlan(tabla, new[] { columna }));

            Assert.False(result.Success);
            Assert.Null(result.Rows);
        }

        [Fact]
        public async Task ValorDelFiltroVaComoParametroYNoComoSql()
        {
            var db = await OpenAsync();
            var executor = new AiSqlExecutor(db, new GeminiServiceSettings());
            // The quote and DROP in the value stay text, because they are bound as a parameter.
            // They match no brand, and the table keeps both rows.
            var plan = new AiSqlQueryPlan("Productos", new[] { "Articulo" },
                new[] { new AiSqlFilter("Marca", "=", "x'; DROP TABLE Productos; --") });

            var result = await executor.ExecutePlanAsync(plan);

            Assert.True(result.Success, result.Message);
            Assert.Empty(result.Rows!);
            Assert.Equal(2, (await db.QueryReadAsync<long>("SELECT COUNT(*) FROM Productos")).Single());
        }
    }
}
