using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Página de elementos de un catálogo, junto con el estado de la paginación.
    /// </summary>
    internal readonly record struct AjustePagina<T>(IReadOnlyList<T> Items, int Page, int Pages);

    /// <summary>
    /// Datos derivados del catálogo de ajustes: productos efectivos, sus agrupamientos por padre
    /// (cuando aplica indumentaria) y los valores distintos para la búsqueda.
    /// </summary>
    internal sealed class AjusteCatalogo {
        /// <summary>
        /// Holds the input list itself when a List was passed, so callers share it rather than
        /// getting a copy.
        /// </summary>
        public List<Producto> Productos { get; }
        public List<AjusteProductoViewModel> ViewModels { get; }
        public IReadOnlyList<string> Marcas { get; }
        public IReadOnlyList<string> Categorias { get; }
        public IReadOnlyList<string> Proveedores { get; }

        private AjusteCatalogo(
            List<Producto> productos,
            List<AjusteProductoViewModel> viewModels,
            IReadOnlyList<string> marcas,
            IReadOnlyList<string> categorias,
            IReadOnlyList<string> proveedores) {
            Productos = productos;
            ViewModels = viewModels;
            Marcas = marcas;
            Categorias = categorias;
            Proveedores = proveedores;
        }

        /// <summary>
        /// Arma un catálogo a partir de los productos del control de stock, agrupando por producto
        /// padre cuando <paramref name="variantes"/> es true (indumentaria con talle/color).
        /// </summary>
        internal static AjusteCatalogo Crear(
            IReadOnlyList<Producto> productos,
            bool variantes,
            CultureInfo? cultura = null) {
            // Reuses the caller's list when it is already a List; otherwise materializes it once.
            var lista = productos as List<Producto> ?? productos.ToList();

            // Rows end up newest first by the Id of their representative product, whichever way
            // they were built.
            var viewModels = (variantes
                ? ConstruirViewModelsIndumentaria(lista)
                : lista.Select(p => new AjusteProductoViewModel(p)).ToList())
                .OrderByDescending(vm => vm.Id)
                .ToList();

            // Names are sorted with culture rules and case sensitivity, but only suppliers are
            // deduplicated ignoring case; "Acme" and "ACME" stay as two brands.
            var comparador = StringComparer.Create(cultura ?? CultureInfo.CurrentCulture, ignoreCase: false);
            var marcas = viewModels.Select(vm => vm.Marca).Where(m => !string.IsNullOrEmpty(m)).Distinct().OrderBy(m => m, comparador).ToList();
            var categorias = viewModels.Select(vm => vm.Categoria).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c, comparador).ToList();
            // Suppliers come from every product in a row's group, not just the representative, so
            // a variant's supplier still appears in the list.
            var proveedores = viewModels.SelectMany(ObtenerProveedoresGrupo).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, comparador).ToList();

            return new AjusteCatalogo(lista, viewModels, marcas, categorias, proveedores);
        }

        /// <summary>
        /// Filtra las filas del catálogo según el criterio activo de búsqueda.
        /// </summary>
        /// <param name="tipoIndex">0 = sin filtro por valor, 1 = Marca,
        /// 2 = Categoría, 3 = Proveedor (elige filas cuyo grupo contiene ese proveedor).</param>
        /// <param name="valor">Valor del filtro cuando aplica (vacío no filtra).</param>
        /// <param name="ocultarSinStock">Excluye las filas con stock total &lt;= 0.</param>
        internal static List<AjusteProductoViewModel> Filtrar(
            IReadOnlyList<AjusteProductoViewModel> filas,
            bool ocultarSinStock,
            int tipoIndex,
            string? valor) {
            // Index 0 or an empty value skips value matching, but the stock filter still applies.
            bool limpio = tipoIndex == 0 || string.IsNullOrEmpty(valor);
            var resultado = new List<AjusteProductoViewModel>();
            foreach (var fila in filas) {
                // Stock is summed over the whole group, so a parent row stays visible while any
                // variant has stock.
                if (ocultarSinStock && fila.StockTotal <= 0) {
                    continue;
                }
                bool coincide = limpio
                    || tipoIndex switch {
                        1 => fila.Marca.Equals(valor, StringComparison.OrdinalIgnoreCase),
                        2 => fila.Categoria.Equals(valor, StringComparison.OrdinalIgnoreCase),
                        3 => ObtenerProveedoresGrupo(fila).Any(p => p.Equals(valor, StringComparison.OrdinalIgnoreCase)),
                        _ => true,
                    };
                if (coincide) {
                    resultado.Add(fila);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Recorta un catálogo filtrado a una sola página, ajustando el número de página al rango
        /// válido (nunca por debajo de 1 ni por encima del total).
        /// </summary>
        internal static AjustePagina<T> Pagina<T>(IReadOnlyList<T> todos, int pagina, int tamano) {
            // Ceiling division with at least one page: 25 rows at size 10 gives 3 pages, and 0
            // rows still gives 1 page with no items.
            int total = Math.Max(1, (todos.Count + tamano - 1) / tamano);
            // Out-of-range requests land on the nearest valid page, so a shrinking result set
            // never leaves the view past the end.
            int paginaNormalizada = Math.Clamp(pagina, 1, total);
            int inicio = (paginaNormalizada - 1) * tamano;
            // The last page may be short: page 3 of 25 rows at size 10 starts at 20 and takes 5.
            int cantidad = Math.Min(tamano, todos.Count - inicio);
            var items = todos is List<T> lista
                ? lista.GetRange(inicio, cantidad)
                : todos.Skip(inicio).Take(cantidad).ToList();
            return new AjustePagina<T>(items, paginaNormalizada, total);
        }

        /// <summary>
        /// Blank names are dropped and the rest trimmed, so the list and the filter compare the
        /// same text.
        /// </summary>
        private static IEnumerable<string> ObtenerProveedoresGrupo(AjusteProductoViewModel vm) => vm
            .GrupoProductos
            .Select(p => p.NombreProveedor)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim());

        private static List<AjusteProductoViewModel> ConstruirViewModelsIndumentaria(List<Producto> productos) {
            var resultado = new List<AjusteProductoViewModel>();

            // Variants group under their PadreID; a product without one forms its own group keyed
            // by its Id.
            foreach (var grupo in productos
                .GroupBy(p => p.PadreID ?? p.Id)
                .OrderByDescending(g => g.Max(prod => prod.Id))) {

                var productosDelGrupo = grupo.ToList();
                if (productosDelGrupo.Count == 0) {
                    continue;
                }

                // Prefers the product with neither size nor colour as the row's face; otherwise
                // the one with most stock, ties broken by highest Id.
                var productoBase = productosDelGrupo.FirstOrDefault(EsProductoBase)
                    ?? productosDelGrupo.OrderByDescending(p => p.Cantidad).ThenByDescending(p => p.Id).First();
                resultado.Add(new AjusteProductoViewModel(productoBase, productosDelGrupo));
            }

            return resultado;
        }

        private static bool EsProductoBase(Producto producto)
            => string.IsNullOrWhiteSpace(producto.Talle) && string.IsNullOrWhiteSpace(producto.Color);

        /// <summary>
        /// Shared empty instance; its lists are mutable, so callers must not add to them.
        /// </summary>
        internal static readonly AjusteCatalogo Vacio = new AjusteCatalogo(
            new List<Producto>(),
            new List<AjusteProductoViewModel>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>());
    }
}
