using System.Globalization;

using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Una lectura serena del catálogo: para una provincia y un uso devuelve el texto
    /// respaldado por una norma, o nada si no corresponde imprimir
    /// nada. El caller nunca recibe texto inventado: o el catálogo lo avala, o el
    /// comprobante sigue sin esa leyenda.
    /// </summary>
    internal static class LeyendaFiscalResolver
    {
        /// <summary>
        /// Indica que la jurisdicción no está en el catálogo: el llamador no puede
        /// saber si falta el dato o si corresponde no imprimir nada.
        /// </summary>
        internal const string EstadoDesconocida = "desconocida";

        /// <summary>
        /// Texto de la leyenda provincial de tipo "contacto", si el catálogo la
        /// respalda y está vigente hoy.
        /// </summary>
        internal static bool TryObtenerLeyendaProvincia(string? provincia, out string? leyenda)
        {
            // With no date, the rule must be in force today.
            return TryObtenerTexto(provincia, "contacto", null, out leyenda, out _, out _);
        }

        /// <summary>
        /// Leyenda de alícuota para esa provincia, ya con el
        /// porcentaje concreto resuelto (la plantilla del catálogo trae
        /// <c>{alicuota}</c>). Devuelve falso cuando la plantilla no existe o
        /// el monto no es positivo.
        /// </summary>
        internal static bool TryObtenerLeyendaAlicuota(string? provincia, decimal alicuota, out string leyenda, out string? fuente)
        {
            leyenda = string.Empty;
            fuente = null;
            // Zero or a negative rate never prints a legend, even when a template exists.
            if (alicuota <= 0m)
            {
                return false;
            }

            if (!TryObtenerTexto(provincia, "alicuota", null, out var plantilla, out fuente, out _))
            {
                return false;
            }

            leyenda = ComponerAlicuota(plantilla, alicuota);
            return true;
        }

        /// <summary>
        /// Sustituye <c>{alicuota}</c> por el porcentaje en forma rioplatense
        /// (<c>1.2</c> -> <c>"1,2"</c>; <c>3</c> -> <c>"3"</c>; <c>5.5</c> ->
        /// <c>"5,5"</c>). Plantilla nula -> cadena vacía.
        /// </summary>
        internal static string ComponerAlicuota(string? plantilla, decimal alicuota)
        {
            // Shows at most two decimals, with a comma as separator: 3.456 becomes "3,46". Every
            // occurrence of {alicuota} is replaced, and a template without it comes back
            // unchanged.
            return (plantilla ?? string.Empty).Replace("{alicuota}", alicuota.ToString("0.##", CulturaLocal), StringComparison.Ordinal);
        }

        private static readonly CultureInfo CulturaLocal = CultureInfo.GetCultureInfo("es-AR");

        /// <summary>
        /// Para la pestaña de configuración: qué pasa con la provincia elegida y
        /// cuál es la fuente que la respalda. Nunca devuelve un texto inventado.
        /// </summary>
        internal static LeyendaFiscalDiagnostico ObtenerDiagnostico(string? provincia, DateTime? fecha = null)
        {
            // Only the day part counts. The time of the given date is ignored when checking
            // validity.
            var hoy = fecha?.Date ?? DateTime.Today;

            if (!LeyendaFiscalCatalogoHelper.TryBuscar(provincia, out var jurisdiccion) || jurisdiccion is null)
            {
                var buscada = (provincia ?? string.Empty).Trim();
                // Only an empty value or "Ninguno" gets the no-province message. "Otra provincia"
                // is reported as not being in the catalogue.
                var detalle = string.IsNullOrWhiteSpace(buscada) || buscada.Equals("Ninguno", StringComparison.OrdinalIgnoreCase)
                    ? "Sin provincia configurada: no se imprime leyenda provincial."
                    : $"'{buscada}' no está en el catálogo de leyendas: no se imprime nada.";

                return new LeyendaFiscalDiagnostico
                {
                    Estado = EstadoDesconocida,
                    Detalle = detalle
                };
            }

            if (jurisdiccion.Estado == "sin-obligacion")
            {
                return new LeyendaFiscalDiagnostico
                {
                    Estado = "sin-obligacion",
                    Detalle = "En esta jurisdicción no corresponde leyenda en estos comprobantes."
                };
            }

            // Once "sin-obligacion" is handled, any state other than "habilitada" can only be
            // "pendiente", because NormalizarEstados leaves no other value.
            if (jurisdiccion.Estado != "habilitada")
            {
                return new LeyendaFiscalDiagnostico
                {
                    Estado = "pendiente",
                    Detalle = "Pendiente de verificación: todavía no se imprime. Avisá a soporte para completarla."
                };
            }

            // The lookup runs again by Id, which is always an index key. The diagnosis and the
            // printing path therefore resolve the same jurisdiction.
            if (!TryObtenerTexto(jurisdiccion.Id, "contacto", hoy, out var texto, out var fuente, out var nota))
            {
                return new LeyendaFiscalDiagnostico
                {
                    Estado = "habilitada",
                    Detalle = "La leyenda de esta jurisdicción no está vigente para la fecha: no se imprime."
                };
            }

            return new LeyendaFiscalDiagnostico
            {
                Estado = "habilitada",
                Leyenda = texto,
                Fuente = fuente,
                Detalle = string.IsNullOrWhiteSpace(fuente)
                    ? "Se imprime este texto (fuente pendiente de registrar)."
                    : $"Se imprime este texto. Fuente: {fuente}."
            };
        }

        private static bool TryObtenerTexto(string? provincia, string tipo, DateTime? fecha,
            out string? texto, out string? fuente, out string? nota)
        {
            texto = string.Empty;
            fuente = null;
            nota = null;

            if (!LeyendaFiscalCatalogoHelper.TryBuscar(provincia, out var jurisdiccion) || jurisdiccion is null)
            {
                return false;
            }

            if (jurisdiccion.Estado != "habilitada")
            {
                return false;
            }

            var momento = fecha?.Date ?? DateTime.Today;
            // Rules are tried in catalogue order, and the first valid rule of the requested type
            // wins. Their order in the JSON therefore decides which text is printed.
            foreach (var regla in jurisdiccion.Leyendas)
            {
                if (!string.Equals(regla.Tipo, tipo, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(regla.Texto)
                    || !EsVigente(regla, momento))
                {
                    continue;
                }

                // The text is trimmed, but the source and note are returned as stored.
                texto = regla.Texto.Trim();
                fuente = regla.Fuente;
                nota = regla.Nota;
                return true;
            }

            return false;
        }

        private static bool EsVigente(LeyendaFiscalRegla regla, DateTime momento)
        {
            var desde = LeerFecha(regla.VigenciaDesde);
            // Both bounds are inclusive and compared by day. A rule with from and to both set to
            // the same date is valid all of that day.
            if (desde.HasValue && momento.Date < desde.Value.Date)
            {
                return false;
            }

            // A missing or unparseable bound counts as open. A bad "to" date leaves the rule in
            // force with no end.
            var hasta = LeerFecha(regla.VigenciaHasta);
            if (hasta.HasValue && momento.Date > hasta.Value.Date)
            {
                return false;
            }

            return true;
        }

        private static DateTime? LeerFecha(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            // The strict ISO form is tried first. Anything else goes through invariant-culture
            // parsing, where month/day order follows invariant rules.
            if (DateTime.TryParseExact(valor.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var exacta))
            {
                return exacta;
            }

            return DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var suelta)
                ? suelta
                : null;
        }
    }

    internal sealed class LeyendaFiscalDiagnostico
    {
        /// <summary>
        /// By default, a diagnosis that was never filled in reads as an unknown jurisdiction.
        /// </summary>
        public string Estado { get; init; } = LeyendaFiscalResolver.EstadoDesconocida;
        public string? Leyenda { get; init; }
        public string? Detalle { get; init; }
        public string? Fuente { get; init; }
    }
}
