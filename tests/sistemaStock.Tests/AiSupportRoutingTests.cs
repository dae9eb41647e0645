using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class AiSupportRoutingTests
    {
        private static readonly LocalSupportKnowledgeService Soporte = new(new[]
        {
            new SupportKnowledgeArticle(
                "ventas-exportar",
                "Exportar ventas a Excel",
                "Para exportar las ventas abrí Informes, elegí el período y tocá Exportar a Excel.",
                new[] { "exportar", "ventas", "excel", "informes" },
                "knowledge/06-soporte-sistema/ventas/exportar-ventas.md")
        });

        [Fact]
        public void ConsultaDeProcedimientoVaASoporte()
        {
            const string consulta = "como exporto las ventas a excel";
            var matches = Soporte.Search(consulta);

            Assert.NotEmpty(matches);
            Assert.Equal("ventas-exportar", matches[0].Article.Id);
            Assert.Equal(SupportKnowledgeQueryRoute.Support, SupportKnowledgeQueryRouter.Classify(consulta, matches));
        }

        [Theory]
        [InlineData("total de ventas de hoy y como lo exporto a excel", SupportKnowledgeQueryRoute.Mixed)]
        [InlineData("cuanto vendi hoy", SupportKnowledgeQueryRoute.Data)]
        [InlineData("quien gano el partido", SupportKnowledgeQueryRoute.OutOfScope)]
        public void ConsultasDeDatosMixtasYFueraDeAlcance(string consulta, SupportKnowledgeQueryRoute esperado)
        {
            Assert.Equal(esperado, SupportKnowledgeQueryRouter.Classify(consulta, Soporte.Search(consulta)));
        }
    }
}
