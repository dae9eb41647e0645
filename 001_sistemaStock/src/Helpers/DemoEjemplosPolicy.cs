/*
 * Holds the demo-product policy: when to offer example products, the five-row catalog for each
 * business type and price set, the texts shown at each step, and bookkeeping for which product ids
 * are examples. Callers check DebeOfrecer, pick a rubro with RubroDe, and load the rows from
 * Productos. The created ids are saved with SerializarIds and read back with ParsearIds. Later
 * they are reconciled against the ids in the database with IdsExistentes, ContarPropios and
 * IdsPendientesTrasBorrar. Barcodes are generated rather than stored, so a row's code depends only
 * on its rubro and position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace sistemaStock.Helpers
{
    // Una fila del catálogo de ejemplo. "Talle" y "Color" van vacíos en el rubro multirrubro.
    internal sealed record DemoEjemploProducto(
        string Articulo,
        string Marca,
        string Categoria,
        decimal Costo,
        decimal PrecioVenta,
        decimal Stock,
        string CodigoBarra,
        string? Talle = null,
        string? Color = null,
        string? ImagenUrl = null);

    internal static class DemoEjemplosPolicy
    {
        internal const string ClaveAjuste = "demo.ejemplos_ids";

        /// <summary>
        /// User-facing texts for the offer, loading, done, failure and delete steps. TextoListo
        /// repeats TextoAviso and BotonBorrar word for word inside its own literal, so changing
        /// either constant leaves that message quoting the old wording unless it is edited too.
        /// </summary>
        internal const string TituloOferta = "¿Querés ver el sistema con productos de ejemplo?";
        internal const string BotonAceptar = "Sí, cargar ejemplos";
        internal const string BotonRechazar = "No, empiezo de cero";

        internal const string TextoAviso = "Estás viendo productos de ejemplo.";

        internal const string TituloCargando = "Cargando productos de ejemplo";
        internal const string TextoCargando = "Tarda unos segundos. Te avisamos acá cuando termine.";

        internal const string TituloListo = "Listo, ya tenés productos de ejemplo";
        internal const string BotonVerProductos = "Ver los productos";
        internal const string BotonCerrar = "Cerrar";

        internal const string TituloFallo = "No pudimos cargar los ejemplos";
        internal const string TextoFallo = "No pudimos cargar los productos de ejemplo. Podés cargar tus propios productos desde Stock.";

        internal const string BotonBorrar = "Borrar ejemplos";

        /// <summary>
        /// First four digits of every generated barcode. CodigoBarra relies on it being exactly
        /// four characters, so that with the rubro digit and seven-digit number the body is twelve
        /// digits.
        /// </summary>
        private const string PrefijoCodigo = "0499";

        private const string FotoRemera = "https://topperarg.vtexassets.com/arquivos/ids/527823-500-500/remera.jpg";
        private const string FotoBuzo = "https://topperarg.vtexassets.com/arquivos/ids/547898-500-500/167945_1.jpg";
        private const string FotoJean = "https://levisarg.vteximg.com.br/arquivos/ids/918338-500-500/0050548910_6.jpg";
        private const string FotoZapatillas = "https://topperarg.vteximg.com.br/arquivos/ids/539100-500-500/zapatillas.jpg";
        private const string FotoGorra = "https://topperarg.vteximg.com.br/arquivos/ids/436110-500-500/gorra.jpg";

        /// <summary>
        /// All four conditions must hold. A single product already in the database, even one loaded
        /// earlier as an example, suppresses the offer.
        /// </summary>
        internal static bool DebeOfrecer(bool instalacionNueva, bool licenciaDemo,
            bool paisConEjemplos, int productosEnBase)
        {
            return instalacionNueva && licenciaDemo && paisConEjemplos && productosEnBase == 0;
        }

        internal static DemoEjemplosRubro RubroDe(bool modoIndumentaria)
        {
            return modoIndumentaria ? DemoEjemplosRubro.Indumentaria : DemoEjemplosRubro.Multirrubro;
        }

        /// <summary>
        /// Any value other than Indumentaria reads as multirrubro, matching how RubroDe and
        /// Productos fall back.
        /// </summary>
        internal static string NombreRubro(DemoEjemplosRubro rubro) =>
            rubro == DemoEjemplosRubro.Indumentaria ? "indumentaria y calzado" : "multirrubro";

        // Lo que lee la dueña antes de elegir.
        internal static string TextoOferta(DemoEjemplosRubro rubro) =>
            $"Cargamos 5 productos de {NombreRubro(rubro)} con precio, costo y stock, para que " +
            "puedas vender y mirar los informes ahora mismo. Los borrás cuando quieras desde Stock.";

        /// <summary>
        /// Plain counter text, for example 2 and 5 give "2 de 5". There is no check that hechos
        /// stays within total.
        /// </summary>
        internal static string TextoProgreso(int hechos, int total) => $"{hechos} de {total}";

        /// <summary>
        /// Picks singular or plural by the created count. A count of 0 still gets the plural form,
        /// "Cargamos 0 productos de ejemplo."
        /// </summary>
        internal static string TextoListo(int creados)
        {
            var n = creados == 1 ? "Cargamos 1 producto de ejemplo." : $"Cargamos {creados} productos de ejemplo.";
            return n + " Los ves en Stock, con el aviso «Estás viendo productos de ejemplo.». " +
                   "Cuando quieras empezar con los tuyos, tocá «Borrar ejemplos» en ese aviso: se borran solo los de ejemplo.";
        }

        internal static string TextoConfirmarBorrado(int cantidad) =>
            cantidad == 1
                ? "¿Borrar el producto de ejemplo? Los productos que cargaste vos no se tocan."
                : $"¿Borrar los {cantidad} productos de ejemplo? Los productos que cargaste vos no se tocan.";

        /// <summary>
        /// The first sentence depends on borrados being 0, 1 or more. A second sentence is added
        /// only for a positive quedaron. For example, 3 and 2 give "Se borraron 3 productos de
        /// ejemplo. 2 quedaron porque…"; a negative quedaron is treated like zero.
        /// </summary>
        internal static string TextoResultadoBorrado(int borrados, int quedaron)
        {
            var frase = borrados switch
            {
                0 => "No se borró ningún producto de ejemplo.",
                1 => "Se borró 1 producto de ejemplo.",
                _ => $"Se borraron {borrados} productos de ejemplo.",
            };

            if (quedaron <= 0) return frase;

            return quedaron == 1
                ? frase + " 1 quedó porque las reglas de Stock lo conservan (por ejemplo, si ya se vendió)."
                : $"{frase} {quedaron} quedaron porque las reglas de Stock los conservan (por ejemplo, si ya se vendieron).";
        }

        // Null cuando no hay ids para grabar.
        internal static string SerializarIds(IEnumerable<int> ids)
        {
            // Drops zero and negative ids and duplicates while keeping first-seen order. For
            // example [5, 0, 5, 9] becomes "5,9", the comma list that ParsearIds reads back.
            var lista = ids.Where(id => id > 0).Distinct().ToList();
            return lista.Count == 0
                ? null
                : string.Join(",", lista.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        }

        internal static IReadOnlyList<int> ParsearIds(string valor)
        {
            // Null, empty or blank input yields an empty list rather than an error.
            if (string.IsNullOrWhiteSpace(valor)) return Array.Empty<int>();
            // Trims each token and skips empty ones. NumberStyles.None rejects signs and
            // separators, so unparsable tokens become 0 and are filtered out. For example "3,
            // 7,,3,-2,x" gives [3, 7].
            return valor
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(token => int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
        }

        // Productos que no son de ejemplo.
        internal static int ContarPropios(IEnumerable<int> idsEnBase, IEnumerable<int> ejemplos)
        {
            // Every id in idsEnBase is tested, so a duplicated database id counts twice. For
            // example base [1,2,3,4] with ejemplos [2,4] gives 2.
            var excluidos = new HashSet<int>(ejemplos);
            return idsEnBase.Count(id => !excluidos.Contains(id));
        }

        internal static bool HayPropios(IEnumerable<int> idsEnBase, IEnumerable<int> ejemplos) =>
            ContarPropios(idsEnBase, ejemplos) > 0;

        // Los grabados que siguen en la base.
        internal static IReadOnlyList<int> IdsExistentes(IEnumerable<int> recordados, IEnumerable<int> idsEnBase)
        {
            // Keeps the remembered order and any duplicates in recordados, dropping only ids no
            // longer present in the database.
            var enBase = new HashSet<int>(idsEnBase);
            return recordados.Where(enBase.Contains).ToList();
        }

        internal static IReadOnlyList<int> IdsPendientesTrasBorrar(
            IEnumerable<int> intentados, IEnumerable<int> quedaron, IEnumerable<int> conError)
        {
            // An id stays pending only when it was attempted, is still present afterwards and also
            // reported an error. For example, an id that remains without an error is not returned.
            var errores = new HashSet<int>(conError);
            var siguen = new HashSet<int>(quedaron);
            return intentados.Where(id => siguen.Contains(id) && errores.Contains(id)).ToList();
        }

        /// <summary>
        /// Four fixed lists chosen by rubro and the uruguay flag. The flag only swaps prices, names
        /// and brands; row order and barcodes are the same.
        /// </summary>
        internal static IReadOnlyList<DemoEjemploProducto> Productos(DemoEjemplosRubro rubro, bool uruguay = false) =>
            rubro == DemoEjemplosRubro.Indumentaria
                ? (uruguay ? IndumentariaUy : Indumentaria)
                : (uruguay ? MultirrubroUy : Multirrubro);

        // Correlativo en posición fija: rubro al lado de PrefijoCodigo, con el dígito de
        // control del GTIN-13 (pares ×1 e impares ×3 sobre los primeros 12).
        internal static string CodigoBarra(DemoEjemplosRubro rubro, int numero)
        {
            // Example for Indumentaria, numero 1: the body is "049920000001". The even positions
            // sum to 11, and the odd positions sum to 14, times 3 giving 42. The total is 53, so
            // the check digit is (10 − 3) % 10 = 7, giving "0499200000017".
            var rubroDigito = rubro == DemoEjemplosRubro.Indumentaria ? 2 : 1;
            // D7 pads to seven digits. A numero above 9999999 makes the body longer than twelve,
            // and the loop then weights only its first twelve characters.
            var cuerpo = $"{PrefijoCodigo}{rubroDigito}{numero.ToString("D7", CultureInfo.InvariantCulture)}";

            var suma = 0;
            for (var i = 0; i < 12; i++)
                suma += (cuerpo[i] - '0') * (i % 2 == 0 ? 1 : 3);
            // The outer modulo turns a sum ending in 0 into check digit 0 instead of 10.
            var control = (10 - suma % 10) % 10;
            return cuerpo + control.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each table is built once when the class is first used. Armar numbers rows by position,
        /// so reordering rows changes which barcode each product gets.
        /// </summary>
        private static readonly IReadOnlyList<DemoEjemploProducto> Multirrubro = Armar(
            DemoEjemplosRubro.Multirrubro,
            ("Gaseosa cola 2,25 L", "Coca-Cola", "Bebidas", 3600m, 4800m, 24m, null,
                null, "https://carrefourar.vteximg.com.br/arquivos/ids/332148-500-500/7790895000997_E01.jpg"),
            ("Yerba mate 1 kg", "Playadito", "Almacén", 5600m, 7500m, 20m, null,
                null, "https://carrefourar.vtexassets.com/arquivos/ids/943364-500-500/7793704000928_03.jpg"),
            ("Leche entera larga vida 1 L", "La Serenísima", "Lácteos", 1450m, 1900m, 36m, null,
                null, "https://carrefourar.vtexassets.com/arquivos/ids/636111-500-500/7790742335500_01.jpg"),
            ("Lavandina 1 L", "Ayudín", "Limpieza", 800m, 1100m, 24m, null,
                null, "https://carrefourar.vtexassets.com/arquivos/ids/795358-500-500/7790132098459_01.jpg"),
            ("Alfajor de chocolate", "Terrabusi", "Kiosco", 800m, 1100m, 60m, null,
                null, "https://carrefourar.vteximg.com.br/arquivos/ids/825707-500-500/77939234_E01.jpg"));

        private static readonly IReadOnlyList<DemoEjemploProducto> Indumentaria = Armar(
            DemoEjemplosRubro.Indumentaria,
            ("Remera lisa", "Topper", "Remeras", 7500m, 14500m, 8m, "M",
                "Gris", "https://topperarg.vtexassets.com/arquivos/ids/527823-500-500/remera.jpg"),
            ("Buzo canguro de friza", "Topper", "Buzos y camperas", 18500m, 32000m, 5m, "L",
                "Azul", "https://topperarg.vtexassets.com/arquivos/ids/547898-500-500/167945_1.jpg"),
            ("Jean recto", "Levi's", "Pantalones", 24000m, 42000m, 6m, "42",
                "Azul", "https://levisarg.vteximg.com.br/arquivos/ids/918338-500-500/0050548910_6.jpg"),
            ("Zapatillas urbanas", "Topper", "Calzado", 45000m, 78000m, 4m, "41",
                "Blanco", "https://topperarg.vteximg.com.br/arquivos/ids/539100-500-500/zapatillas.jpg"),
            ("Gorra lisa", "Topper", "Accesorios", 5500m, 9900m, 10m, "Único",
                "Negro", "https://topperarg.vteximg.com.br/arquivos/ids/436110-500-500/gorra.jpg"));

        /// <summary>
        /// Same rubro and row order as Multirrubro, so each row shares the barcode of its
        /// counterpart at the same position.
        /// </summary>
        private static readonly IReadOnlyList<DemoEjemploProducto> MultirrubroUy = Armar(
            DemoEjemplosRubro.Multirrubro,
            ("Refresco cola 2,25 L", "Coca-Cola", "Bebidas", 146m, 195m, 24m, null,
                null, "https://tatauy.vteximg.com.br/arquivos/ids/789160-500-500/69666ba219768464f307c899.jpg"),
            ("Yerba mate 1 kg", "Canarias", "Almacén", 141m, 188m, 20m, null,
                null, "https://tatauy.vteximg.com.br/arquivos/ids/796798-500-500/6ac6928447e19a1ccf854664.jpg"),
            ("Leche entera larga vida 1 L", "Conaprole", "Lácteos", 58m, 77m, 36m, null,
                null, "https://tatauy.vteximg.com.br/arquivos/ids/792510-500-500/69d517671acb5a756e50fd35.jpg"),
            ("Agua lavandina 1 L", "Sello Rojo", "Limpieza", 65m, 87m, 24m, null,
                null, "https://tatauy.vteximg.com.br/arquivos/ids/204975-500-500/Agua-Lavandina-Sello-Rojo-1Lt-1-1376.jpg"),
            ("Alfajor de chocolate", "Portezuelo", "Kiosco", 26m, 35m, 60m, null,
                null, "https://tatauy.vteximg.com.br/arquivos/ids/325474-500-500/Alfajor-Chocolate-Portezuelo-1-7499.jpg"));

        /// <summary>
        /// Rows leave Marca null; Talle and Color are filled as in the other indumentaria list.
        /// </summary>
        private static readonly IReadOnlyList<DemoEjemploProducto> IndumentariaUy = Armar(
            DemoEjemplosRubro.Indumentaria,
            ("Remera lisa", null, "Remeras", 310m, 590m, 8m, "M",
                "Gris", "https://topperarg.vtexassets.com/arquivos/ids/527823-500-500/remera.jpg"),
            ("Buzo canguro de friza", null, "Buzos y camperas", 850m, 1590m, 5m, "L",
                "Azul", "https://topperarg.vtexassets.com/arquivos/ids/547898-500-500/167945_1.jpg"),
            ("Jean recto", null, "Pantalones", 1250m, 2290m, 6m, "42",
                "Azul", "https://levisarg.vteximg.com.br/arquivos/ids/918338-500-500/0050548910_6.jpg"),
            ("Championes urbanos", null, "Calzado", 1600m, 2990m, 4m, "41",
                "Blanco", "https://topperarg.vteximg.com.br/arquivos/ids/539100-500-500/zapatillas.jpg"),
            ("Gorro con visera", null, "Accesorios", 370m, 690m, 10m, "Único",
                "Negro", "https://topperarg.vteximg.com.br/arquivos/ids/436110-500-500/gorra.jpg"));

        /// <summary>
        /// Row index i becomes barcode number i + 1, so every list numbers its products 1 to 5
        /// within its rubro. The tuple items map to record fields in declaration order, with Talle,
        /// Color and ImagenUrl last.
        /// </summary>
        private static IReadOnlyList<DemoEjemploProducto> Armar(
            DemoEjemplosRubro rubro,
            params (string, string, string, decimal, decimal, decimal, string, string, string)[] filas)
            => filas.Select((f, i) => new DemoEjemploProducto(
                Articulo: f.Item1,
                Marca: f.Item2,
                Categoria: f.Item3,
                Costo: f.Item4,
                PrecioVenta: f.Item5,
                Stock: f.Item6,
                CodigoBarra: CodigoBarra(rubro, i + 1),
                Talle: f.Item7,
                Color: f.Item8,
                ImagenUrl: f.Item9)).ToList();
    }

    /// <summary>
    /// Positional record, so two instances with the same Pedidos and Creados compare equal.
    /// </summary>
    internal sealed record DemoEjemplosCarga(int Pedidos, int Creados);
}
