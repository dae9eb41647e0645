using System.Globalization;
using sistemaStock.Helpers;

namespace sistemaStock
{
    /// <summary>
    /// Textos y reglas puras de las ventanas post-activación del instalador online (demo, compra, agradecimiento).
    /// </summary>
    internal static class DemoBienvenidaPolicy
    {
        // ── Textos literales (no reescribir) ──
        internal const string TituloBienvenida = "Bienvenido a la demo de PRIRATO";
        internal const string TextoBienvenidaGuardado = "Todo lo que cargues queda guardado: si después activás tu licencia, seguís con los mismos datos.";
        internal const string EnlaceDudas = "¿Dudas? Escribinos por WhatsApp";
        internal const string BotonEmpezar = "Empezar";
        internal const string TextoEnlaceNoAbrio = "No se pudo abrir WhatsApp. Escribinos al 11-5555-0100.";
        internal const string PruebaCalificacionAr = "4,8 de 5 en Mercado Libre (48 calificaciones)";
        internal const string PruebaCalificacionUy = "4,8 de 5 en Mercado Libre Argentina (48 calificaciones)";
        internal const string PruebaPieResena = "Reseña en Mercado Libre";
        internal const string GarantiaTitulo = "Garantía de funcionamiento";
        internal const string GarantiaTexto = "Si el sistema no funciona como debería, lo resolvemos sin costo para vos. Esta garantía no vence.";
        internal const string BotonComprar = "Comprar online";
        internal const string TextoClaveRechazada = "Esa clave demo no es válida o ya venció. Revisala o pedí una nueva en tienda.example/prirato/demo.";

        // "{n} día(s)" = días que quedan hasta el vencimiento
        internal static string TextoVigencia(DateTime hasta, int dias)
        {
            // Only 1 takes the singular; 0 and 2 or more use the plural, e.g. "0 días", "2 días".
            var plural = dias == 1 ? "1 día" : dias + " días"; // singular solo 1d; 0d/2d+ plural ("0 días", "2 días")
            // The date is formatted as written, with no time zone conversion; the caller chooses
            // local or UTC.
            return "Tenés el sistema completo hasta el " + hasta.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + " (" + plural + ").";
        }

        private static readonly CultureInfo CulturaNumeros = CultureInfo.GetCultureInfo("es-AR");
        private static readonly CultureInfo CulturaUy = CrearCulturaUy();

        // Cultura es-UY con el símbolo de moneda fijado en "$".
        private static CultureInfo CrearCulturaUy()
        {
            var c = (CultureInfo)CultureInfo.GetCultureInfo("es-UY").Clone();
            // Fixing the symbol keeps the display as "$"; ReadOnly stops callers from changing the
            // shared instance.
            c.NumberFormat.CurrencySymbol = "$";
            return CultureInfo.ReadOnly(c);
        }

        /// <summary>
        /// El importe formateado con la moneda del país indicado ("AR" o "UY"); null para cualquier otro país.
        /// </summary>
        internal static string? FormatearImporte(decimal importe, string? pais)
        {
            // The country code is compared exactly: "ar" or "UY " return null.
            switch (pais)
            {
                case "AR":
                    return importe.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
                case "UY":
                    return importe.ToCurrencyClean(CulturaUy);
                default:
                    return null;
            }
        }

        private static string? ImporteODescartar(decimal total, Func<decimal, string> formatear)
        {
            // Zero or negative totals leave the amount out instead of showing "$ 0".
            if (total <= 0m) return null;
            try
            {
                var f = formatear(total);
                // A blank result from the formatter also counts as no amount.
                return string.IsNullOrWhiteSpace(f) ? null : f.Trim();
            }
            catch
            {
                // El texto del resumen es decorativo: si el formateo falla, se dice la venta sin importe.
                return null;
            }
        }

        /// <summary>
        /// El resumen de lo que el cliente hizo en su prueba, con sus propios números.
        /// null si no usó nada.
        /// </summary>
        internal static string? ResumenFinal(int productos, int ventas, decimal totalVentas, Func<decimal, string> formatearImporte)
        {
            var partes = new List<string>(2);
            if (productos > 0) partes.Add("cargaste " + Cantidad(productos, "producto", "productos"));
            if (ventas > 0)
            {
                var venta = "hiciste " + Cantidad(ventas, "venta", "ventas");
                var importe = ImporteODescartar(totalVentas, formatearImporte);
                partes.Add(importe == null ? venta : venta + " por " + importe);
            }
            // At most two parts, joined by " e ", e.g. "cargaste 3 productos e hiciste 1 venta por
            // $ 1.500".
            return partes.Count == 0 ? null : "En tu prueba " + string.Join(" e ", partes) + ". Todo eso te está esperando.";
        }

        /// <summary>
        /// With es-AR, 1500 is shown as "1.500".
        /// </summary>
        private static string Cantidad(int n, string singular, string plural) =>
            // Con separador de miles en formato es-AR.
            n == 1 ? "1 " + singular : n.ToString("N0", CulturaNumeros) + " " + plural;

        // ── Reseñas de Mercado Libre ──
        internal static readonly IReadOnlyList<string> PruebaResenas = new[]
        {
            "…Primero probé el demo y me convenció por completo, así que decidí comprar la versión definitiva.…",
            "Excelente el sistema de gestión. Muy práctico y fácil.",
        };

        /// <summary>
        /// Any value other than "AR", null included, gets the Uruguay text.
        /// </summary>
        internal static string PruebaCalificacion(string? pais) => pais == "AR" ? PruebaCalificacionAr : PruebaCalificacionUy;

        // Página de compra según el modo del sistema; en Uruguay se indica el mercado.
        internal static string UrlCompra(bool modoIndumentaria, bool uruguay)
        {
            var url = "https://tienda.example/comprar/" + (modoIndumentaria ? "prirato-indumentaria" : "prirato-multirrubro");
            // Only Uruguay adds the market parameter; every other country uses the base address.
            return uruguay ? url + "?mercado=uy" : url;
        }

        /// <summary>
        /// El aviso cuando el cliente escribe una clave y no sirve. null = nada que decir.
        /// Solo para la entrada manual.
        /// </summary>
        internal static string? MensajeActivacion(bool entradaManual, DemoClaveFalla falla) =>
            !entradaManual ? null : falla switch
            {
                DemoClaveFalla.Rechazada => TextoClaveRechazada,
                DemoClaveFalla.SinRespuesta => DemoAvisosPolicy.TextoClaveNoVerificada,
                _ => null,
            };

        internal static readonly IReadOnlyList<string> PasosBienvenida = new[]
        {
            "1. Cargá tus productos, o usá los de ejemplo.",
            "2. Hacé una venta.",
            "3. Mirá cómo te fue en Inicio.",
        };

        internal static readonly TimeSpan EsperaResumen = TimeSpan.FromSeconds(2);
    }
}
