using System.Globalization;
using System.Windows;

namespace sistemaStock.Helpers;

/// <summary>Guía inicial para que un cajero recién creado sepa cómo empezar. Decisiones puras y
/// testeables: los pasos que le corresponden según sus permisos, y si se le debe ofrecer la guía
/// al entrar. La guía (<see cref="DebeOfrecer"/>) se limita a usuarios NUEVOS: el id del usuario
/// se compara contra el primer id que cuenta como nuevo (<see cref="PrimerUsuarioNuevo"/>).</summary>
internal static class GuiaInicialPolicy
{
    /// <summary>
    /// Caps how many entries the seen lists keep, so the stored strings stay bounded. Once the cap
    /// is passed, the oldest entries are dropped first.
    /// </summary>
    private const int MaxVistos = 500;

    /// <summary>Pasos de la guía para un usuario con estos permisos, en orden. Stock y Ventas
    /// aparecen según los permisos; Inicio («Cómo te fue») y Ayuda aparecen siempre.</summary>
    internal static IReadOnlyList<GuiaPaso> BuildPasos(bool puedeStock, bool puedeVentas,
        bool esAdministrador, bool menuLateral)
    {
        // Holds at most four steps: Stock and Ventas depend on permissions, and Inicio and Ayuda
        // are always added.
        var pasos = new List<GuiaPaso>(4);
        if (puedeStock)
        {
            pasos.Add(new GuiaPaso(GuiaPasoDestino.Stock, "Tus productos",
                "Acá cargás cada producto con «Nuevo producto». Si ya los tenés en un Excel, con «Importar excel» los cargás todos juntos.",
                "Abriendo Stock…"));
        }

        if (puedeVentas)
        {
            pasos.Add(new GuiaPaso(GuiaPasoDestino.Ventas, "Vender",
                "Pasá el lector por el código de barras, o tocá «Ingreso múltiple» (F1) para buscar el producto. Cuando termines, tocá «Cobrar venta» (F7).",
                "Abriendo Ventas…"));
        }

        // Inicio is always added after Stock and Ventas. A user with neither permission still gets
        // two steps.
        pasos.Add(new GuiaPaso(GuiaPasoDestino.Inicio, "Cómo te fue",
            esAdministrador
                ? "En Inicio ves lo que vendiste hoy y en el mes, y cuántos productos tienen stock bajo."
                : "En Inicio ves tu caja, lo que vendiste hoy y cuántos clientes atendiste.",
            "Abriendo Inicio…"));

        // The last step has an empty status text. Unlike the other steps, it does not open a
        // section.
        pasos.Add(new GuiaPaso(GuiaPasoDestino.Ayuda, "Si te trabás",
            menuLateral
                ? "Tocá acá y elegí «Ayuda y soporte»: tenés el manual, los videos y nuestro WhatsApp. Ahí también está «Ver el recorrido» para repetir esta guía."
                : "Abrí el menú «Ayuda» de arriba: en «Ayuda y soporte» tenés el manual, los videos y nuestro WhatsApp. Ahí también está «Ver el recorrido» para repetir esta guía.",
            string.Empty));

        return pasos;
    }

    /// <summary>Primer id de usuario que cuenta como «nuevo» en esta instalación.
    /// <list type="bullet">
    ///   <item><description>Instalación nueva: desde el id 1, porque el administrador creado al
    ///   instalar todavía no completó la guía.</description></item>
    ///   <item><description>Instalación existente: los actuales NO se guían; sólo los que se creen
    ///   de ahí en adelante (+1 respecto del mayor id existente).</description></item>
    /// </list></summary>
    internal static int PrimerUsuarioNuevo(bool instalacionNueva, int mayorIdExistente)
        => instalacionNueva ? 1 : Math.Max(0, mayorIdExistente) + 1;

    /// <summary>Decide si un usuario es «nuevo» a partir del marcador recordado. Un marcador 0
    /// hace que ningún usuario cuente como nuevo.</summary>
    internal static bool EsUsuarioNuevo(int usuarioId, int primerUsuarioNuevo)
        => usuarioId > 0 && primerUsuarioNuevo > 0 && usuarioId >= primerUsuarioNuevo;

    /// <summary>La guía se ofrece a un usuario nuevo que todavía no está en la lista de ya
    /// guiados (ids separados por coma).</summary>
    internal static bool DebeOfrecer(int usuarioId, int primerUsuarioNuevo, string vistos)
        => EsUsuarioNuevo(usuarioId, primerUsuarioNuevo) && !ParseVistos(vistos).Contains(usuarioId);

    /// <summary>Si la lista de ids (separados por coma) incluye al usuario. Ids inválidos no
    /// entran.</summary>
    internal static bool EstaEnLista(string? ids, int usuarioId)
        => usuarioId > 0 && ParseVistos(ids).Contains(usuarioId);

    /// <summary>
    /// Any section without its own case falls to the credit and debit notes tip, so a new
    /// GuiaSeccion value shows that text until it gets a case.
    /// </summary>
    internal static GuiaConsejo Consejo(GuiaSeccion seccion, bool puedeCrearNotas) => seccion switch
    {
        GuiaSeccion.Precios => new GuiaConsejo(
            seccion,
            "Comparador de precios",
            "Escaneá o escribí el código de barras de un producto y compará tu precio con lo que cobran otros comercios."),
        GuiaSeccion.Informes => new GuiaConsejo(
            seccion,
            "Informes",
            "Acá están los informes de tu negocio. Cada pestaña de arriba muestra uno distinto, por ejemplo el historial de ventas."),
        GuiaSeccion.Gemini => new GuiaConsejo(
            seccion,
            "Asistente de IA",
            "Escribile tu consulta como se la harías a una persona: te ayuda a trabajar en PRIRATO."),
        _ => new GuiaConsejo(
            seccion,
            "Notas de crédito y débito",
            puedeCrearNotas
                ? "Acá consultás tus notas y su estado. Para hacer una nueva, por ejemplo por una devolución, tocá «Crear nota»."
                : "Acá consultás las notas de crédito y débito, y su estado.")
    };

    /// <summary>Decide si mostrar un consejo breve dentro de una sección concreta. Cada sección guarda su
    /// propia marca, para no apagar los consejos de las demás.</summary>
    internal static bool DebeMostrarConsejo(int usuarioId, int primerUsuarioNuevo, string vistos, GuiaSeccion seccion)
        => EsUsuarioNuevo(usuarioId, primerUsuarioNuevo) && !ParseConsejos(vistos).Contains(ClaveConsejo(usuarioId, seccion));

    /// <summary>
    /// Returns the list with this user's section key added. The list is deduplicated, keeps only
    /// the most recent MaxVistos keys, and malformed entries are dropped on rewrite. An id of 0 or
    /// less adds nothing.
    /// </summary>
    internal static string MarcarConsejo(string vistos, int usuarioId, GuiaSeccion seccion)
    {
        var consejos = ParseConsejos(vistos);
        var clave = ClaveConsejo(usuarioId, seccion);
        if (usuarioId > 0 && !consejos.Contains(clave))
        {
            consejos.Add(clave);
        }

        // Skip keeps the tail. For example, with 502 keys and a cap of 500 it skips 2, which
        // removes the oldest.
        return string.Join(",", consejos.Skip(Math.Max(0, consejos.Count - MaxVistos)));
    }

    /// <summary>
    /// Uses the invariant culture so the id never gets culture-specific digits or separators. The
    /// section is written as its enum name, which is what Enum.TryParse reads back.
    /// </summary>
    private static string ClaveConsejo(int usuarioId, GuiaSeccion seccion)
        => usuarioId.ToString(CultureInfo.InvariantCulture) + ":" + seccion;

    private static List<string> ParseConsejos(string? vistos)
    {
        // Formato: usuarioId:Seccion. Los valores que no cumplen el formato se ignoran.
        var lista = new List<string>();
        foreach (var raw in (vistos ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var partes = raw.Split(':');
            // Enum.TryParse also accepts numeric text such as "7". IsDefined then rejects values
            // that are not declared members.
            if (partes.Length != 2
                || !int.TryParse(partes[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                || id <= 0
                || !Enum.TryParse<GuiaSeccion>(partes[1], out var seccion)
                || !Enum.IsDefined(seccion))
            {
                continue;
            }

            // Rebuilds the key in canonical form, so " 05:Precios" and "5:Precios" count as the
            // same entry.
            var clave = ClaveConsejo(id, seccion);
            if (!lista.Contains(clave))
            {
                lista.Add(clave);
            }
        }

        return lista;
    }

    /// <summary>Agrega el usuario a la lista de ya guiados, conservando los ids más recientes.</summary>
    internal static string MarcarVisto(string vistos, int usuarioId)
    {
        var ids = ParseVistos(vistos);
        if (usuarioId > 0 && !ids.Contains(usuarioId))
        {
            ids.Add(usuarioId);
        }

        return string.Join(",", ids
            .Skip(Math.Max(0, ids.Count - MaxVistos))
            .Select(id => id.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Returns positive, unique ids in their stored order. Empty, null, non-numeric and duplicate
    /// entries are dropped.
    /// </summary>
    private static List<int> ParseVistos(string? vistos)
    {
        var lista = new List<int>();
        foreach (var raw in (vistos ?? string.Empty)
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                && id > 0 && !lista.Contains(id))
            {
                lista.Add(id);
            }
        }

        return lista;
    }

    /// <summary>
    /// Ubica la tarjeta de la guía junto al elemento destacado, sin solaparse con él: prueba primero a su
    /// derecha, después abajo, luego arriba y por último a su izquierda. El punto devuelto es la
    /// esquina superior izquierda de la tarjeta. Es pura (sólo geometría) para poder probarla sin UI.
    /// </summary>
    internal static Point UbicarTarjeta(Rect objetivo, Size area, Size tarjeta)
    {
        const double margen = 16;
        const double separacion = 18;

        // When max is below margen, Math.Min wins and the result is max. maxX and maxY are built
        // so they are never below margen.
        double Clamp(double v, double max) => Math.Min(Math.Max(v, margen), max);

        // If the card is wider than the area, this becomes margen, so the card sits against the
        // left margin instead of at a negative X.
        var maxX = Math.Max(margen, area.Width - tarjeta.Width - margen);
        var maxY = Math.Max(margen, area.Height - tarjeta.Height - margen);

        // With no target element, the card is centred. For example, area 800 and card 300 gives X
        // = 250.
        if (objetivo.IsEmpty)
        {
            return new Point(Clamp((area.Width - tarjeta.Width) / 2, maxX), Clamp((area.Height - tarjeta.Height) / 2, maxY));
        }

        // A la derecha del elemento, alineada con su borde superior.
        if (objetivo.Right + separacion + tarjeta.Width + margen <= area.Width && objetivo.Width < area.Width / 2)
        {
            // The width test keeps the card off the right side of wide elements. The Top clamp
            // stops it from starting above the margin or running past the bottom.
            return new Point(objetivo.Right + separacion, Clamp(objetivo.Top, maxY));
        }

        // Debajo del elemento, alineada con su borde izquierdo.
        if (objetivo.Bottom + separacion + tarjeta.Height + margen <= area.Height)
        {
            // No space check is done on the right here: a Left near the edge is clamped to maxX.
            return new Point(Clamp(objetivo.Left, maxX), objetivo.Bottom + separacion);
        }

        // Encima del elemento.
        if (objetivo.Top - separacion - tarjeta.Height >= margen)
        {
            return new Point(Clamp(objetivo.Left, maxX), objetivo.Top - separacion - tarjeta.Height);
        }

        // A la izquierda del elemento.
        if (objetivo.Left - separacion - tarjeta.Width >= margen)
        {
            return new Point(objetivo.Left - separacion - tarjeta.Width, Clamp(objetivo.Top, maxY));
        }

        // No entra en ningún costado (ventana chica): se ubica en la esquina inferior derecha.
        return new Point(maxX, maxY);
    }

}
