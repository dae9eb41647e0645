using System;
using System.Globalization;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// La política escrita en <c>configuracion</c>, ya tipada.
    /// </summary>
    internal sealed record ActualizacionesNegocioPolitica(
        DateTime? PausaHastaUtc,
        ActualizacionesQuienInstala QuienInstala,
        int FrecuenciaMinutos)
    {
        /// <summary>Instante en que se tomó la pausa, si el registro lo trae.</summary>
        internal DateTime? PausaDesdeUtc { get; init; }

        /// <summary>Pausa liberada, instalan todos, cada 60 minutos.</summary>
        internal static ActualizacionesNegocioPolitica PorDefecto { get; } = new(
            PausaHastaUtc: null,
            QuienInstala: ActualizacionesQuienInstala.Todos,
            FrecuenciaMinutos: ActualizacionesNegocioPolicy.FrecuenciaPorDefectoMinutos);
    }

    /// <summary>Dónde salió la política de la que se actuó.</summary>
    internal sealed record ActualizacionesNegocioLectura(
        ActualizacionesNegocioPolitica Politica,
        ActualizacionesOrigen Origen);

    /// <summary>
    /// Los tres ajustes POR NEGOCIO de las actualizaciones.
    /// </summary>
    /// <remarks>
    /// Viven en la base compartida (<c>configuracion</c>) porque dependen del negocio, no de la PC.
    /// </remarks>
    internal static class ActualizacionesNegocioPolicy
    {
        /// <summary>
        /// These keys name rows in the shared configuracion table. Renaming one makes every PC read
        /// the default for it.
        /// </summary>
        internal const string ClavePausaHastaUtc = "actualizaciones.pausa_hasta_utc";
        internal const string ClaveQuienInstala = "actualizaciones.quien_instala";
        internal const string ClaveFrecuenciaMinutos = "actualizaciones.frecuencia_minutos";

        /// <summary>
        /// These are the stored words for QuienInstala. Reading is case-insensitive, but writing
        /// always uses these exact spellings.
        /// </summary>
        internal const string ValorTodos = "todos";
        internal const string ValorAdministradores = "administradores";

        /// <summary>
        /// This must stay one of FrecuenciasMinutos, since it is also the fallback for any rejected
        /// value.
        /// </summary>
        internal const int FrecuenciaPorDefectoMinutos = 60;

        /// <summary>Tope de la pausa.</summary>
        internal const int PausaMaximaDias = 30;

        /// <summary>
        /// This text is used where there is room for more than one option, unlike
        /// TextoPromocionSinPermiso.
        /// </summary>
        internal const string TextoSinPermiso =
            "Pedile a un administrador que instale la actualización.";

        /// <summary>Lo que muestra la promoción, donde hay un único botón.</summary>
        internal const string TextoPromocionSinPermiso =
            "Pedile a un administrador que inicie sesión en esta PC o que reanude las actualizaciones.";

        /// <summary>
        /// This is the caption for the single button that continues despite a retained promotion.
        /// </summary>
        internal const string BotonContinuar = "Continuar";

        /// <summary>
        /// This is the caption for the alternative to continuing with the promotion.
        /// </summary>
        internal const string BotonCerrarPrirato = "Cerrar PRIRATO";

        /// <summary>
        /// This is the title of the promotion dialog shown while a pause holds this PC back.
        /// </summary>
        internal const string TituloPromocion = "Actualizaciones en pausa";
        /// <summary>
        /// This is the title for results of the manual search.
        /// </summary>
        internal const string TituloAviso = "Buscar actualizaciones";

        // ---- Lectura del formato -----------------------------------------------------------------

        /// <summary>
        /// Arma la política desde el texto de la base COMPARTIDA.
        /// </summary>
        internal static ActualizacionesNegocioPolitica Construir(
            string? pausaHastaUtc, string? quienInstala, string? frecuenciaMinutos)
        {
            // The start is read together with the end, but it is only stored when an end exists.
            var (desde, hasta) = ParsearPausa(pausaHastaUtc);
            var politica = new ActualizacionesNegocioPolitica(
                PausaHastaUtc: hasta,
                QuienInstala: ParsearQuienInstala(quienInstala),
                FrecuenciaMinutos: NormalizarFrecuencia(frecuenciaMinutos))
            {
                PausaDesdeUtc = hasta is null ? null : desde
            };
            // Each field falls back on its own: bad pause text, role text or frequency text
            // affects only that field.
            return politica;
        }

        /// <summary>
        /// Desglosa el texto de la pausa en los instantes UTC que referencia.
        /// </summary>
        /// <returns>
        /// <c>hasta</c> queda nulo si no hay pausa.
        /// </returns>
        /// <remarks>
        /// Un registro con UN instante devuelve <c>desde</c> nulo.
        /// </remarks>
        internal static (DateTime? desde, DateTime? hasta) ParsearPausa(string? valor)
        {
            // A null or blank value means there is no pause, with neither instant set.
            if (string.IsNullOrWhiteSpace(valor))
                return (null, null);

            // The start and end are separated by a single '|'. The serializer writes this same
            // layout.
            var partes = valor.Split('|');

            // Un solo instante: solo el fin de la pausa.
            if (partes.Length == 1)
                return (null, ParsearPausaHastaUtc(partes[0]));

            // Three or more parts is not a known layout, so it is treated as no pause.
            if (partes.Length != 2)
                return (null, null);

            var desde = ParsearPausaHastaUtc(partes[0]);
            var hasta = ParsearPausaHastaUtc(partes[1]);
            // Both halves must parse. If either is unreadable, the whole pause is dropped rather
            // than keeping a lone end without its start.
            return hasta.HasValue && desde.HasValue ? (desde, hasta) : (null, null);
        }

        /// <summary>Inversa de <see cref="ParsearPausa"/>.</summary>
        internal static string? SerializarPausa(ActualizacionesNegocioPolitica politica)
        {
            // No end means nothing is written. This matches ParsearPausa, which reads null or
            // blank as no pause.
            if (politica.PausaHastaUtc is not { } hasta)
                return null;
            // Without a start, only the single end instant is written, so the one-part format
            // round-trips.
            return politica.PausaDesdeUtc is not { } desde
                ? SerializarPausaHastaUtc(hasta)
                : $"{SerializarPausaHastaUtc(desde)}|{SerializarPausaHastaUtc(hasta)}";
        }

        /// <summary>
        /// Un instante expresado en UTC (<c>2026-02-22T17:00:00Z</c>).
        /// </summary>
        internal static string SerializarPausaHastaUtc(DateTime hastaUtc) =>
            hastaUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        internal static DateTime? ParsearPausaHastaUtc(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;

            // AssumeUniversal reads text with no offset as UTC. Text that carries an offset is
            // converted to UTC.
            return DateTimeOffset.TryParse(
                valor.Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var fecha)
                    ? fecha.UtcDateTime
                    : (DateTime?)null;
        }

        /// <summary>
        /// <c>administradores</c>, sin distinguir mayusculas; cualquier otro valor es <c>todos</c>.
        /// </summary>
        internal static ActualizacionesQuienInstala ParsearQuienInstala(string? valor) =>
            string.Equals(valor?.Trim(), ValorAdministradores, StringComparison.OrdinalIgnoreCase)
                ? ActualizacionesQuienInstala.Administradores
                : ActualizacionesQuienInstala.Todos;

        internal static string SerializarQuienInstala(ActualizacionesQuienInstala quien) =>
            quien == ActualizacionesQuienInstala.Administradores
                ? ValorAdministradores
                : ValorTodos;

        /// <summary>
        /// Normaliza una frecuencia: solo dígitos, sin separadores ni signo, y solo los valores de la lista.
        /// </summary>
        internal static int NormalizarFrecuencia(string? valor) =>
            int.TryParse(
                valor?.Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var minutos)
                    ? NormalizarFrecuencia(minutos)
                    : FrecuenciaPorDefectoMinutos;

        /// <summary>
        /// These are the only accepted check intervals: 1 hour, 4 hours and 1 day.
        /// </summary>
        internal static readonly int[] FrecuenciasMinutos = new[] { 60, 240, 1_440 };

        /// <summary>
        /// Any value not in FrecuenciasMinutos falls back to 60. Example: 120 becomes 60, while 240
        /// is kept.
        /// </summary>
        internal static int NormalizarFrecuencia(int minutos) =>
            Array.IndexOf(FrecuenciasMinutos, minutos) < 0
                ? FrecuenciaPorDefectoMinutos
                : minutos;

        // ---- La pausa está vigente ---------------------------------------------------------------

        /// <summary>
        /// Tolerancia del reloj de la PC frente al inicio de la pausa.
        /// </summary>
        internal static readonly TimeSpan ToleranciaReloj = TimeSpan.FromDays(1);

        /// <summary>
        /// La pausa leida de la base compartida expresada en UTC, o nulo si la pausa no rige.
        /// </summary>
        /// <param name="ahoraUtc">El reloj de la PC que decide.</param>
        internal static DateTime? PausaEfectivaHastaUtc(
            ActualizacionesNegocioPolitica politica, DateTime ahoraUtc)
        {
            if (politica.PausaHastaUtc is not { } hastaLeido)
                return null;

            // This is a working copy, so the caps below never change the stored policy.
            var hasta = hastaLeido;

            if (politica.PausaDesdeUtc is { } desde)
            {
                // A start more than one day ahead of this PC's clock means the clock and the
                // stored start disagree too much, so the pause is ignored entirely instead of
                // being trusted. Example: now 1 Mar 10:00, start 2 Mar 11:00 gives no pause; start
                // 2 Mar 09:00 is accepted.
                if (desde > ahoraUtc + ToleranciaReloj)
                    return null; // Reloj de la PC atrasado más de lo tolerable: no se confía.

                // La pausa nunca dura más que PausaMaximaDias desde su inicio.
                var topeAbsoluto = desde.AddDays(PausaMaximaDias);
                // Caps the pause at 30 days from its recorded start, whatever end was stored.
                // Example: start 1 Mar, stored end 15 Apr, effective end 31 Mar.
                if (hasta > topeAbsoluto)
                    hasta = topeAbsoluto;
            }

            // Tope desde la PC que decide.
            var topeOrigen = ahoraUtc.AddDays(PausaMaximaDias);
            // Also caps it at 30 days from this PC's now. This covers records with only an end
            // instant, which have no start to measure from.
            if (hasta > topeOrigen)
                hasta = topeOrigen;
            // An end at or before now means the pause has run out, so it reads as no pause.
            // Callers only ever see a future instant or null.
            return hasta > ahoraUtc ? hasta : null;
        }

        /// <summary>
        /// A pause counts only through PausaEfectivaHastaUtc, so an expired, capped-out or
        /// untrusted pause is not a pause here.
        /// </summary>
        internal static bool EstaEnPausa(ActualizacionesNegocioPolitica politica, DateTime ahoraUtc) =>
            PausaEfectivaHastaUtc(politica, ahoraUtc).HasValue;

        /// <summary>
        /// Out-of-range day counts are clamped rather than rejected. Example: 0 gives 1 day and 45
        /// gives 30 days.
        /// </summary>
        internal static DateTime CalcularPausaHastaUtc(int dias, DateTime ahoraUtc) =>
            ahoraUtc.AddDays(Math.Clamp(dias, 1, PausaMaximaDias));

        /// <summary>
        /// These are the offered pause lengths. None of them exceeds PausaMaximaDias.
        /// </summary>
        internal static readonly int[] DiasDePausa = new[] { 7, 15, 30 };

        // ---- Quién puede cambiar los ajustes -----------------------------------------------------

        internal static bool EsAdministrador(string? rol) =>
            string.Equals(rol?.Trim(), "Administrador", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Los ajustes van por NEGOCIO, no por PC. Con varias sucursales solo un administrador
        /// de la sucursal principal puede cambiarlos.
        /// </summary>
        internal static bool PuedeCambiarAjustes(string? rol, int sucursalIdUsuario, bool baseConVariasSucursales) =>
            EsAdministrador(rol) && (!baseConVariasSucursales || sucursalIdUsuario == 1);

        /// <summary>
        /// An administrator gets this text only when PuedeCambiarAjustes refused them, which means
        /// a multi-branch base and a branch id other than 1.
        /// </summary>
        internal static string TextoSoloLectura(string? rol) =>
            EsAdministrador(rol)
                ? "Solo un administrador de la sucursal principal puede cambiar estos ajustes."
                : "Solo un administrador puede cambiar estos ajustes.";

        // ---- Lo que se muestra ------------------------------------------------------------------

        /// <summary>
        /// El nombre de la PC; la sucursal se agrega solo cuando hay más de una.
        /// </summary>
        internal static string? NombrePc(string? nombrePc, string? sucursal, int sucursalesActivas) =>
            sucursalesActivas > 1 && !string.IsNullOrWhiteSpace(sucursal)
                ? $"{nombrePc} · {sucursal!.Trim()}"
                : nombrePc;

        // ---- Decisiones de esta PC ---------------------------------------------------------------

        /// <summary>
        /// Una PC que requiere una actualización queda liberada de la pausa y de los administradores.
        /// </summary>
        internal static ActualizacionesNegocioPolitica ParaEstaPc(
            ActualizacionesNegocioPolitica politica, bool actualizacionRequerida) =>
            actualizacionRequerida
                ? politica with
                { PausaHastaUtc = null, PausaDesdeUtc = null, QuienInstala = ActualizacionesQuienInstala.Todos }
                : politica;

        internal static bool PuedeInstalar(ActualizacionesNegocioPolitica politica, bool esAdministrador) =>
            politica.QuienInstala == ActualizacionesQuienInstala.Todos || esAdministrador;

        /// <summary>
        /// Al cerrar, con la política ya de esta PC.
        /// </summary>
        internal static bool DebeInstalarAlCerrar(
            ActualizacionesNegocioPolitica politica, DateTime ahoraUtc, bool esAdministrador) =>
            !EstaEnPausa(politica, ahoraUtc) && PuedeInstalar(politica, esAdministrador);

        /// <summary>
        /// Automatic searching depends on the pause alone. Install permission does not matter for
        /// it.
        /// </summary>
        internal static bool DebeBuscarAutomaticamente(
            ActualizacionesNegocioPolitica politica, DateTime ahoraUtc) =>
            !EstaEnPausa(politica, ahoraUtc);

        /// <summary>
        /// Si se muestra un item que ofrece instalar la actualización en curso.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> si se debe mostrar el item.
        /// </returns>
        internal static bool DebeMostrarActualizacionLista(
            ActualizacionesNegocioPolitica politica, DateTime ahoraUtc, bool esAdministrador) =>
            !EstaEnPausa(politica, ahoraUtc) && PuedeInstalar(politica, esAdministrador);

        /// <summary>
        /// El modo de la busqueda manual de actualizaciones; la pausa va primero.
        /// </summary>
        /// <returns>
        /// <see cref="ActualizacionesBusquedaManual.InformarPausa"/> para informar la pausa. <br />
        /// <see cref="ActualizacionesBusquedaManual.InformarSinPermiso"/> para informar la falta de permiso.
        /// <br /> <see cref="ActualizacionesBusquedaManual.Normal"/> en cualquier otro caso.
        /// </returns>
        internal static ActualizacionesBusquedaManual ModoBusquedaManual(
            ActualizacionesNegocioPolitica politica, DateTime ahoraUtc, bool esAdministrador
        ) => EstaEnPausa(politica, ahoraUtc) ? ActualizacionesBusquedaManual.InformarPausa
            : !PuedeInstalar(politica, esAdministrador) ? ActualizacionesBusquedaManual.InformarSinPermiso
            : ActualizacionesBusquedaManual.Normal;

        // ---- La promoción -----------------------------------------------------------------------

        /// <summary>
        /// Se retiene la promoción cuando hay pausa y esta PC tiene una versión superior al suelo.
        /// </summary>
        internal static bool DebeRetenerPromocion(
            bool enPausa, Version? suelo, Version estaPc) =>
            enPausa && suelo is not null && Compatibilidad(estaPc) > Compatibilidad(suelo);

        /// <summary>3 campos: los que falten cuentan como 0.</summary>
        private static Version Compatibilidad(Version v) =>
            new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), 0);

        /// <summary>
        /// Fecha en la zona indicada (o la local) con formato fijo <c>dd/MM/yyyy</c>.
        /// </summary>
        internal static string FormatearFecha(DateTime hastaUtc, TimeZoneInfo? zona = null) =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(hastaUtc, DateTimeKind.Utc), zona ?? TimeZoneInfo.Local)
                .ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        /// <summary>
        /// The date shown is converted to the given zone or the local one. A pause ending late in
        /// the UTC day can therefore show the next or previous calendar day.
        /// </summary>
        internal static string TextoPausaHasta(DateTime hastaUtc, TimeZoneInfo? zona = null) =>
            $"Las actualizaciones de este negocio están en pausa hasta el {FormatearFecha(hastaUtc, zona)}.";

        internal static string TextoVersionDisponible(string version) =>
            $"Hay una versión nueva de PRIRATO ({version}).";

        /// <summary>
        /// Both versions are shown with three fields after Compatibilidad. Example: 2.1 is shown as
        /// 2.1.0, and the revision is never shown.
        /// </summary>
        internal static string TextoPromocionRetenida(
            DateTime hastaUtc, Version estaPc, Version suelo, TimeZoneInfo? zona = null) =>
            $"Este negocio tiene las actualizaciones en pausa hasta el {FormatearFecha(hastaUtc, zona)}. " +
            $"Esta PC tiene una versión más nueva ({Compatibilidad(estaPc).ToString(3)}) que las demás ({Compatibilidad(suelo).ToString(3)}). " +
            "Si continuás, las demás PC van a tener que actualizar.";
    }
}
