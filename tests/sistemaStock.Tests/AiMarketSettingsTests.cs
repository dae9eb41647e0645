/*
 * Covers the price comparer's store settings. A saved store list is parsed and written back,
 * business categories filter which stores take part, and a selection state holds the category and
 * per-mode lists. Store product data is read from a page's JSON-LD only when its code matches the
 * requested one.
 */
using System.Linq;
using HtmlAgilityPack;
using sistemaStock.Helpers;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Comparador de precios: la lista de supermercados guardada, el filtro por rubro y la lectura
    /// del producto publicado por una tienda.
    /// </summary>
    public class AiMarketSettingsTests
    {
        /// <summary>
        /// Parsing trims each entry and drops blank entries. It keeps the first of any duplicate,
        /// so "Coto" appears once, and reads a leading "!" as disabled.
        /// </summary>
        [Fact]
        public void ListaGuardadaSeLeeYSeVuelveAEscribirIgual()
        {
            // Los comercios de Uruguay que se agregan con esa región no cuentan acá.
            var lista = SupermarketSettingsHelper.Parse(" Coto, !Norauto,Coto,,!MercadoLibre ", false)
                .Where(m => !SupermarketSettingsHelper.IsUyMarket(m.Key))
                .ToList();

            Assert.Equal(new[] { ("Coto", true), ("Norauto", false), ("MercadoLibre", false) }, lista.Select(m => (m.Key, m.Enabled)));
            // Writing back puts "!" before disabled stores and uses no spaces, so the parsed list
            // turns into a normalized form of the original input.
            Assert.Equal("Coto,!Norauto,!MercadoLibre", SupermarketSettingsHelper.Serialize(lista));
        }

        [Fact]
        public void RubrosFiltranLosSupermercados()
        {
            // Selecting only "Libreria" keeps the bookstore and general marketplace entries and
            // excludes grocery stores such as Coto.
            var libreria = RubrosHelper.GetMercadosParaRubros(new[] { "Libreria" });

            Assert.Contains("Cuspide", libreria);
            Assert.Contains("MercadoLibre", libreria);
            Assert.DoesNotContain("Coto", libreria);
            // Sin rubros o con "Otro" no se filtra.
            Assert.Contains("Coto", RubrosHelper.GetMercadosParaRubros(null));
            Assert.Contains("Norauto", RubrosHelper.GetMercadosParaRubros(new[] { "Libreria", "Otro" }));
            // SoloDeportes is classed as a clothing store, and MercadoLibre is not searched by EAN
            // code.
            Assert.True(RubrosHelper.EsMercadoIndumentaria("SoloDeportes"));
            Assert.False(RubrosHelper.BuscaPorEan("MercadoLibre"));
        }

        [Fact]
        public void SeleccionGuardaRubrosYListasPorModo()
        {
            // Load takes the active categories, the main ordered list with "!" for disabled
            // entries, and the clothing-mode list, in that order.
            var estado = SupermarketSelectionState.Load("Libreria", "Coto,Cuspide,!MercadoLibre", "Sportline");
            Assert.True(estado.HasSearchableMarket);

            // After "Otro" is turned on, the saved categories are just "Otro" and "Libreria" is
            // gone. Disabling Cuspide shows up as "!Cuspide".
            estado.SetRubroActive("Otro", true);
            estado.SetMarketEnabled("Cuspide", false);
            // The saved main list follows the order passed to Save. Sportline is left out of it
            // and kept in the clothing list.
            var guardado = estado.Save(new[] { "MercadoLibre", "Coto", "Cuspide", "Sportline" });

            Assert.Equal("Otro", guardado.RubrosNegocio);
            Assert.Equal("!MercadoLibre,Coto,!Cuspide", guardado.SupermarketsOrder);
            Assert.Equal("Sportline", guardado.SupermarketsOrderIndumentaria);
        }

        [Fact]
        public void ProductoDeLaTiendaSeTomaSoloSiCoincideElCodigo()
        {
            var doc = new HtmlDocument();
            // The @graph holds two products, and only the second one's gtin13 matches the
            // requested code. That product has two offers, one priced at zero.
            doc.LoadHtml("<html><script type=\"application/ld+json\">{\"@context\":\"https://schema.org\",\"@graph\":[" +
                "{\"@type\":\"Product\",\"name\":\"Otro libro\",\"gtin13\":\"9789500000001\",\"offers\":{\"price\":\"100\"}}," +
                "{\"@type\":\"Product\",\"name\":\"Rayuela\",\"gtin13\":\"9789500000002\",\"image\":[\"https://x/r.jpg\"]," +
                "\"offers\":[{\"price\":\"25999.90\",\"priceCurrency\":\"ARS\"},{\"price\":\"0\"}]}]}</script></html>");

            // The third argument is the search URL, and the result's Url is taken from it rather
            // than from the JSON.
            var producto = MarketJsonLdSearch.FindProduct(doc, "9789500000002", "https://tienda/busqueda");

            Assert.NotNull(producto);
            Assert.Equal("Rayuela", producto!.Name);
            Assert.Equal(25999.90m, producto.Price);
            Assert.Equal("ARS", producto.Currency);
            Assert.Equal("https://tienda/busqueda", producto.Url);
            // A code that matches no product's gtin13 gives null, not the first product in the
            // graph.
            Assert.Null(MarketJsonLdSearch.FindProduct(doc, "7790000000000", "https://tienda/busqueda"));
        }
    }
}
