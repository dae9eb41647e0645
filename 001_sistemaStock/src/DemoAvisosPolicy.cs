using System.Globalization;
using sistemaStock.Helpers;
using System.Text.RegularExpressions;

namespace sistemaStock
{
    /// <summary>Texto de la barra superior de la demo y si se muestra como advertencia.</summary>
    internal readonly record struct DemoBarraVista(string Texto, bool Advertencia);

    /// <summary>Textos y reglas puras de los avisos de vencimiento de la demo. Sin UI: testeable sin ventanas.</summary>
    internal static class DemoAvisosPolicy
    {
        // ── Textos literales (no reescribir) ──
        internal const string BotonQuieroLicencia = "Quiero mi licencia";
        internal const string OpcionComprarOnline = "Comprar online";
        internal const string OpcionConsultarWhatsApp = "Consultar por WhatsApp";
        internal const string BotonYaTengoClave = "Ya tengo mi clave";
        internal const string BotonSeguirProbando = "Seguir probando";
        internal const string TextoTodoGuardado = "Todo lo que cargaste queda guardado.";
        internal const string TextoClaveDemo = "Esa es una clave demo. Ingresá tu licencia completa.";
        internal const string TextoCierre = "Tu demo terminó. Tus datos quedan guardados. PRIRATO se va a cerrar y, cuando lo abras, vas a poder activar tu licencia.";
        internal const string TextoBarraTerminada = "Tu demo terminó: se cierra al terminar la venta";
        internal const string TextoClaveNoVerificada = "No pudimos verificar la clave ahora. Revisá tu conexión a Internet y probá de nuevo.";
        internal const string TextoLicenciaActivada = "Licencia activada. Ya no estás en modo demo y seguís con los mismos datos. ¡Gracias por elegir PRIRATO!";
        internal const string MensajeWhatsApp = "Hola, estoy probando la demo de PRIRATO y quiero la licencia.";
        /// <summary>
        /// Digits only, since wa.me links take the number without "+" or separators.
        /// </summary>
        private const string NumeroWhatsApp = "5491155550100";

        // Enlace de WhatsApp con el mensaje pre-escrito.
        internal static string UrlWhatsApp => UrlWhatsAppConsulta + "?text=" + Uri.EscapeDataString(MensajeWhatsApp);
        // Enlace de WhatsApp sin mensaje pre-escrito.
        internal static string UrlWhatsAppConsulta => "https://wa.me/" + NumeroWhatsApp;

        // Cuatro grupos de 5 dígitos separados por guiones.
        private static readonly Regex ClaveDemo = new(@"^\d{5}(-\d{5}){3}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>True si el texto tiene la forma de una clave demo (5-5-5-5).</summary>
        internal static bool EsClaveDemo(string? clave) => ClaveDemo.IsMatch((clave ?? string.Empty).Trim());

        /// <summary>La barra superior solo se muestra en demo y con un vencimiento conocido.</summary>
        internal static bool DebeMostrarBarra(bool esDemo, DateTimeOffset? expiraUtc) => esDemo && expiraUtc.HasValue;

        /// <summary>Texto de la barra según el tiempo restante, con la fecha vista en la zona indicada (local por defecto).</summary>
        internal static DemoBarraVista Barra(DateTimeOffset expiraUtc, DateTimeOffset ahoraUtc, TimeZoneInfo? zona = null)
        {
            zona ??= TimeZoneInfo.Local;
            var restante = expiraUtc - ahoraUtc;
            // Any time at or past the expiry shows the finished text, marked as a warning.
            if (restante <= TimeSpan.Zero) return new DemoBarraVista(TextoBarraTerminada, true);
            var expiraLocal = TimeZoneInfo.ConvertTime(expiraUtc, zona);
            var ahoraLocal = TimeZoneInfo.ConvertTime(ahoraUtc, zona);
            // The same local calendar day shows the clock time instead of a day count; comparing
            // local dates means a zone change can move this switch.
            if (expiraLocal.Date == ahoraLocal.Date)
                return new DemoBarraVista("Tu demo termina hoy a las " + expiraLocal.ToString("HH:mm", CultureInfo.InvariantCulture), true);
            // Rounds up: 25 hours left on a different day shows 2 days, and Max keeps it at least
            // 1.
            var dias = Math.Max(1, (int)Math.Ceiling(restante.TotalDays));
            return new DemoBarraVista(dias == 1 ? "Demo: te queda 1 día" : $"Demo: te quedan {dias} días", false);
        }

        // ── Avisos por tiempo restante ──
        internal static readonly TimeSpan EsperaMaximaCierre = TimeSpan.FromMinutes(30);

        /// <summary>Umbrales 72h/24h/1h; el más urgente tiene prioridad.</summary>
        internal static DemoAvisoMomento? AvisoVigente(DateTimeOffset expiraUtc, DateTimeOffset ahoraUtc)
        {
            // Checked from most to least urgent: 30 minutes left gives UnaHora even though it is
            // also within 24h and 72h.
            var restante = expiraUtc - ahoraUtc;
            if (restante <= TimeSpan.Zero) return null;
            if (restante <= TimeSpan.FromHours(1)) return DemoAvisoMomento.UnaHora;
            if (restante <= TimeSpan.FromHours(24)) return DemoAvisoMomento.UnDia;
            if (restante <= TimeSpan.FromHours(72)) return DemoAvisoMomento.TresDias;
            return null;
        }

        /// <summary>El aviso vigente salvo que ya se haya mostrado (una vez por momento y por vencimiento).</summary>
        internal static DemoAvisoMomento? AvisoPendiente(DateTimeOffset expiraUtc, DateTimeOffset ahoraUtc, string? vistos)
        {
            var vigente = AvisoVigente(expiraUtc, ahoraUtc);
            // Notices seen for another expiry are ignored, so a new expiry makes the current
            // notice pending again.
            return vigente is { } momento && !ParseVistos(vistos, expiraUtc).Contains(momento) ? momento : null;
        }

        /// <summary>"{clave-vencimiento-UTC-minuto}|{momentos separados por coma}" — extender la demo cambia la clave y resetea los avisos.</summary>
        internal static string MarcarVisto(string? vistos, DateTimeOffset expiraUtc, DemoAvisoMomento momento)
        {
            var set = ParseVistos(vistos, expiraUtc);
            set.Add(momento);
            // Sorting keeps the stored text stable; the set avoids duplicates, e.g.
            // "202607281500|TresDias,UnDia".
            return Clave(expiraUtc) + "|" + string.Join(",", set.OrderBy(m => m).Select(m => m.ToString()));
        }

        internal static string TituloAviso(DemoAvisoMomento momento, DateTimeOffset expiraUtc, DateTimeOffset ahoraUtc)
        {
            var restante = expiraUtc - ahoraUtc;
            // A time past expiry is clamped to zero, and Max(1, …) then shows "1 minuto" instead
            // of zero.
            if (restante < TimeSpan.Zero) restante = TimeSpan.Zero;
            var cantidad = momento switch
            {
                DemoAvisoMomento.TresDias => Plural(Math.Max(1, (int)Math.Ceiling(restante.TotalDays)), "día", "días"),
                DemoAvisoMomento.UnDia => Plural(Math.Max(1, (int)Math.Ceiling(restante.TotalHours)), "hora", "horas"),
                _ => Plural(Math.Max(1, (int)Math.Ceiling(restante.TotalMinutes)), "minuto", "minutos"),
            };
            return "Tu demo termina en " + cantidad;
        }

        /// <summary>No se muestra un aviso con el cobro abierto, con otro aviso abierto o con la ventana ocupada.</summary>
        internal static bool PuedeMostrarAviso(bool cobroAbierto, bool avisoAbierto, bool ventanaOcupada) =>
            !cobroAbierto && !avisoAbierto && !ventanaOcupada;

        /// <summary>
        /// The 30-minute wait only applies when a sale is in progress; without one, DecidirCierre
        /// closes at expiry.
        /// </summary>
        internal static DateTimeOffset LimiteCierre(DateTimeOffset expiraUtc) => expiraUtc + EsperaMaximaCierre;

        /// <summary>El cierre definitivo llega al vencimiento; la espera de 30 minutos solo aguarda una venta ya empezada.</summary>
        internal static DemoCierre DecidirCierre(DateTimeOffset expiraUtc, DateTimeOffset ahoraUtc, Func<bool> hayVentaEnCurso)
        {
            try
            {
                // Past the limit the app closes even if a sale is still open.
                if (ahoraUtc >= LimiteCierre(expiraUtc)) return DemoCierre.Cerrar;
                return hayVentaEnCurso() ? DemoCierre.Diferir : DemoCierre.Cerrar;
            }
            catch
            {
                // If the sale check throws, the app closes, so an error cannot keep the demo open.
                return DemoCierre.Cerrar;
            }
        }

        // ── Helpers internos ──
        private static string Plural(int n, string singular, string plural) => n == 1 ? "1 " + singular : n + " " + plural;

        /// <summary>
        /// Minute precision, so expiry values that differ only in seconds share the same seen
        /// notices.
        /// </summary>
        private static string Clave(DateTimeOffset expiraUtc) => expiraUtc.UtcDateTime.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);

        private static HashSet<DemoAvisoMomento> ParseVistos(string? vistos, DateTimeOffset expiraUtc)
        {
            var result = new HashSet<DemoAvisoMomento>();
            if (string.IsNullOrWhiteSpace(vistos)) return result;
            var partes = vistos.Split('|');
            // Malformed text or a key for another expiry gives an empty set, which resets the seen
            // notices.
            if (partes.Length != 2 || partes[0] != Clave(expiraUtc)) return result;
            foreach (var token in partes[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // IsDefined rejects numeric tokens such as "99" that TryParse would accept.
                if (Enum.TryParse<DemoAvisoMomento>(token, out var m) && Enum.IsDefined(typeof(DemoAvisoMomento), m)) result.Add(m);
            }
            return result;
        }
    }
}
