/*
 * Shows the SELECT that AiSqlExecutor.TryBuildSql produces from a plan without touching a
 * database. It covers fixing column name case, parameters, capping the limit at the configured
 * maximum, widening a name filter, rejecting unknown operators, free-text ordering and unknown
 * tables, and turning relative date keywords into concrete dates.
 */
using System;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Cómo arma AiSqlExecutor el SELECT de un plan de la IA: qué rechaza, qué parametriza y cómo
    /// traduce las fechas relativas del planificador.
    /// </summary>
    public class AiSqlPlanRulesTests
    {
        /// <summary>
        /// Building SQL needs only the schema rules and settings, so a database helper that does
        /// nothing is enough. The row cap of 100 is what the limit test expects.
        /// </summary>
        private static AiSqlExecutor NewExecutor() => new(new NullDatabaseHelper(), new GeminiServiceSettings { AiSqlMaxRows = 100 });

        [Fact]
        public void PlanSeArmaConParametrosYLimite()
        {
            var plan = new AiSqlQueryPlan("productos", new[] { "articulo", "PrecioVenta" },
                new[] { new AiSqlFilter("Articulo", "like", "%yerba%"), new AiSqlFilter("Cantidad", ">", "0") },
                Limit: 5000, OrderBy: "PrecioVenta", OrderDescending: true);

            // The lowercase table and column names come out in schema case. The requested limit of
            // 5000 is cut down to 100.
            Assert.True(NewExecutor().TryBuildSql(plan, out var sql, out var parametros, out var limite, out _));

            // The name filter is repeated with Marca, reusing @p0 and @p1, and there are no
            // parentheses. Because SQL binds AND before OR, this reads as (Articulo and stock) or
            // (Marca and stock).
            Assert.Equal("SELECT Articulo, PrecioVenta FROM Productos WHERE Articulo LIKE @p0 AND Cantidad > @p1 OR Marca LIKE @p0 AND Cantidad > @p1 ORDER BY PrecioVenta DESC LIMIT 100", sql);
            Assert.Equal(100, limite);
            Assert.Equal("%yerba%", parametros.Get<object>("p0"));
        }

        [Fact]
        public void OperadorDesconocidoYOrdenLibreSeRechazan()
        {
            var executor = NewExecutor();

            // Each case fails: an operator that is not in the known set, an ORDER BY with text
            // after the column, and a table outside the schema. The last one also returns an error
            // message.
            Assert.False(executor.TryBuildSql(new AiSqlQueryPlan("Productos", new[] { "Articulo" }, new[] { new AiSqlFilter("Marca", "OR 1=1 --", "x") }), out _, out _, out _, out _));
            Assert.False(executor.TryBuildSql(new AiSqlQueryPlan("Productos", new[] { "Articulo" }, OrderBy: "Articulo; DROP TABLE Productos"), out _, out _, out _, out _));
            Assert.False(executor.TryBuildSql(new AiSqlQueryPlan("Usuarios", new[] { "Nombre" }), out _, out _, out _, out var error));
            Assert.False(string.IsNullOrWhiteSpace(error));
            // The schema description given to the model leaves out ImagenKey, the same column the
            // executor rejects.
            Assert.DoesNotContain("ImagenKey", executor.DescribeAllowedSchema());
        }

        [Fact]
        public void FechasRelativasSeTraducen()
        {
            var jueves = new DateTime(2026, 12, 10, 15, 30, 0);

            // The week starts on Monday, so Thursday the 10th gives Monday the 7th at midnight.
            // last_month gives the first day of the previous month.
            Assert.Equal(new DateTime(2026, 12, 7), AiSqlExecutor.ResolveValue("this_week", jueves));
            Assert.Equal(new DateTime(2026, 11, 1), AiSqlExecutor.ResolveValue("last_month", jueves));
            // Keywords are matched without regard to case. END_OF_MONTH gives the month's last
            // second, and text that is not a keyword comes back as the same string.
            Assert.Equal(new DateTime(2026, 12, 31, 23, 59, 59), AiSqlExecutor.ResolveValue("END_OF_MONTH", jueves));
            Assert.Equal("2026-06-23", AiSqlExecutor.ResolveValue("2026-06-23", jueves));
        }
    }
}
