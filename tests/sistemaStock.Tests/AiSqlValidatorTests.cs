/*
 * Tests the ANTLR-based validator that parses AI-written SQL, and the cost-column and cash-table
 * rules. A read-only SELECT reports its tables, aliases, qualified columns and whether it has a
 * limit. Writes and extra statements fail with an error and no tables.
 */
using System.Linq;
using sistemaStock.Services;
using sistemaStock.Services.SqlParsing;
using Xunit;

namespace sistemaStock.Tests
{
    public class AiSqlValidatorTests
    {
        /// <summary>
        /// The validator keeps no state that the tests depend on, so one instance serves every call
        /// in a test.
        /// </summary>
        private readonly AntlrSqlValidator _validator = new();

        [Fact]
        public void SelectSobreColumnasPermitidasPasa()
        {
            // The alias "p" maps to Productos. That is how the later cost check turns each
            // column's qualifier into its table name.
            var result = _validator.Parse("select p.Articulo, p.Marca, p.Stock from Productos p where p.Marca like 'coca%' and p.Stock > 0 order by p.Articulo limit 20");

            Assert.True(result.Success, result.Error);
            Assert.Contains("Productos", result.Tables);
            Assert.Equal("Productos", result.Aliases["p"]);
            Assert.True(result.HasLimit);
            Assert.Contains(result.Columns, c => c.Qualifier == "p" && c.Name == "Articulo");
            Assert.DoesNotContain(result.Columns, c => AiSqlColumnPermissions.IsCostColumn(result.Aliases[c.Qualifier!], c.Name));
        }

        [Theory]
        [InlineData("DELETE FROM Productos")]
        [InlineData("UPDATE Productos SET Stock = 0")]
        [InlineData("INSERT INTO Productos (Articulo) VALUES ('x')")]
        [InlineData("SELECT Articulo FROM Productos; DROP TABLE Productos")]
        public void EscriturasSeRechazan(string sql)
        {
            // The last case starts with a valid SELECT. The appended DROP still makes the whole
            // text fail, and no tables are reported.
            var result = _validator.Parse(sql);

            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.Error));
            Assert.Empty(result.Tables);
        }

        [Fact]
        public void ColumnasDeCostoYTablasDeCajaSeDetectan()
        {
            var result = _validator.Parse("SELECT Articulo, Precio FROM Productos");
            Assert.True(result.Success, result.Error);
            Assert.Contains(result.Columns, c => AiSqlColumnPermissions.IsCostColumn("Productos", c.Name));

            // An ORDER BY that names the cost column counts, even with an alias prefix and DESC.
            // Columns set to "*" also count, because they include the cost column.
            var conCosto = new AiSqlQueryPlan("Productos", new[] { "Articulo" }, OrderBy: "p.Precio DESC");
            // PrecioVenta is the sale price, not a cost column, so a filter on it does not mark
            // the plan.
            var sinCosto = new AiSqlQueryPlan("Productos", new[] { "Articulo", "Stock" }, new[] { new AiSqlFilter("PrecioVenta", ">", "10") });
            Assert.True(AiSqlColumnPermissions.ReferencesCostColumn(conCosto));
            Assert.True(AiSqlColumnPermissions.ReferencesCostColumn(conCosto with { OrderBy = null, Columns = new[] { "*" } }));
            Assert.False(AiSqlColumnPermissions.ReferencesCostColumn(sinCosto));
            // A table name in square brackets is still recognized as a cash table.
            Assert.True(AiSqlColumnPermissions.IsCashTable("[CajaMovimientos]"));
        }
    }
}
