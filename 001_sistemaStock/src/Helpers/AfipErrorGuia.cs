using System.Linq;
using System.Text;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Qué significa cada error de ARCA en palabras del operador (P-03).
///
/// ARCA devuelve mensajes técnicos: <c>10242: El campo CondicionIVAReceptorId es obligatorio</c>,
/// <c>10016: Rechazo por fecha de comprobante</c>. Sola, esa línea no le dice nada a la persona que
/// está en la caja: le hace creer que el problema es puntual de una venta o de internet, y la
/// vuelve a reintentar igual.
///
/// Esta clasificación es la entrada única del texto que aparece DEBAJO del error: en la emisión, en
/// el reintento, en la bandeja de pendientes y en el último comprobante de la ventana principal.
///
/// Solo lee el texto, así que vale tanto para emisión como para consulta, y no adivina donde el
/// mensaje no alcanza.
/// </summary>
internal static class AfipErrorGuia
{
    // Ancho con el que se envuelve el texto del tooltip: sin un ancho fijo, el tooltip se alarga en
    // horizontal.
    private const int AnchoTooltip = 72;

    // Tope del mensaje crudo de ARCA a la vista: es una pista para soporte, no para leer entero.
    private const int MaximoCaracteresArca = 400;

    // Indicación para descartar un pendiente; cierra varias de las guías de abajo.
    private const string Descartar = "en el Historial, tocá Eliminar en la fila y elegí «Descartar pendiente»";

    // Inicio y fin del mensaje que confirma que ARCA no tiene el comprobante: solo ese texto
    // completo se reconoce como confirmación.
    private const string InicioNumeroInexistente = "ARCA confirmó que el comprobante ";
    /// <summary>
    /// The prefix and suffix are checked separately, so any number between them is accepted.
    /// Changing either constant changes both the emitted message and its detection.
    /// </summary>
    private const string FinNumeroInexistente = " no existe.";

    /// <summary>Texto que confirma que ARCA no tiene el comprobante. Lo reconoce
    /// <see cref="IndicaNumeroInexistenteConfirmado"/>: una fuente única para que emisor y detector
    /// no diverjan.</summary>
    internal static string MensajeNumeroInexistente(long numero)
        => $"{InicioNumeroInexistente}{numero}{FinNumeroInexistente}";

    /// <summary>¿ARCA confirmó que el comprobante no existe? Solo la afirmación terminante sirve para
    /// emitirlo con un número nuevo.</summary>
    internal static bool IndicaNumeroInexistenteConfirmado(string? error)
    {
        // The text is trimmed before the check, so surrounding whitespace or line breaks still
        // count as a confirmation. Null is treated as empty and is never a confirmation.
        var texto = (error ?? string.Empty).Trim();
        return texto.StartsWith(InicioNumeroInexistente, StringComparison.Ordinal) &&
               texto.EndsWith(FinNumeroInexistente, StringComparison.Ordinal);
    }

    /// <summary>
    /// Familia del error, o <see cref="AfipErrorFamilia.Ninguno"/> si no hay texto.
    /// Las fechas se reconocen por la regla compartida con los reintentos, por la frase de rechazo
    /// de fecha o por el código 10016 cuando AfipService lo considera rechazo por fecha.
    /// Lo que no encaja en ninguna familia queda como <see cref="AfipErrorFamilia.Otro"/>.
    /// </summary>
    internal static AfipErrorFamilia Clasificar(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
            return AfipErrorFamilia.Ninguno;
        // La confirmación de número inexistente manda por encima de toda clasificación textual.
        if (IndicaNumeroInexistenteConfirmado(error))
            return AfipErrorFamilia.NumeroInexistente;
        // Every keyword check below runs on this normalized text. That is why the keywords are
        // written without accents.
        var t = AfipService.NormalizarTextoComparacion(error);
        // The order of checks decides the family when a message matches several. Date comes before
        // connection and certificate, and receptor is checked last, just before Otro.
        if (EsFecha(t, error!))
            return AfipErrorFamilia.Fecha;
        if (ContieneAlguna(t, "conexion a internet", "no se pudo comunicar", "sin conexion"))
            return AfipErrorFamilia.Conexion;
        // Certificate keywords include "token", so any message mentioning a token is classified as
        // Certificado unless an earlier family matched.
        if (ContieneAlguna(t, "wsaa", "logincms", "certificado", "pfx", "clave privada", "token", "ticket de acceso", "ticket de requerimiento de acceso"))
            return AfipErrorFamilia.Certificado;
        // La clasificación se hace sin tildes: la acentuación de la respuesta no es estable.
        if (ContieneAlguna(t, "10242", "condicion de iva", "condicion frente al iva", "condicion iva", "condicioniva"))
            return AfipErrorFamilia.CondicionIva;
        if (ContieneAlguna(t, "punto de venta", "ptovta"))
            return AfipErrorFamilia.PuntoVenta;
        // Los datos del receptor los reconoce AfipService sobre el texto ya normalizado.
        if (AfipService.MensajeIndicaDatosReceptorInvalido(t))
            return AfipErrorFamilia.Receptor;
        // Non-empty text that matches no family still gets the generic guidance, never null.
        return AfipErrorFamilia.Otro;
    }

    /// <summary>
    /// El texto del operador por familia; vacío para <see cref="AfipErrorFamilia.Ninguno"/>.
    /// La primera línea dice qué pasó y la segunda qué hacer.
    /// </summary>
    internal static string Guia(AfipErrorFamilia familia) => familia switch
    {
        AfipErrorFamilia.Fecha =>
            "La fecha de este comprobante ya no sirve para ARCA: solo admite hasta 5 días de diferencia con hoy, y nunca una fecha anterior a la del último comprobante emitido.\n" +
            "Tocá «Reintentar» y elegí «Emitir con fecha de hoy»: el comprobante sale con la fecha de hoy y la venta conserva la suya. Ante cualquier duda, consultalo con tu contador. Si ya lo emitiste por otro medio, " + Descartar + ".",
        AfipErrorFamilia.Conexion =>
            "PRIRATO no pudo comunicarse con ARCA.\n" +
            "Revisá la conexión a Internet y tocá «Reintentar».",
        AfipErrorFamilia.Certificado =>
            "PRIRATO no pudo identificarse ante ARCA: el certificado digital falta en esta PC, venció o no es válido.\n" +
            "Revisá en Ajustes > Datos ARCA que el certificado esté cargado, vigente y con la contraseña correcta. Después tocá «Reintentar».",
        AfipErrorFamilia.CondicionIva =>
            "ARCA no aceptó la condición frente al IVA del cliente.\n" +
            "Tocá «Reintentar» y elegí «Corregir y reintentar»: cambiás la condición frente al IVA y los datos del cliente, y el comprobante se emite con ellos sin tocar importes ni productos. Si no hace falta facturarlo, " + Descartar + ".",
        AfipErrorFamilia.PuntoVenta =>
            "ARCA no aceptó el punto de venta con el que se emitió el comprobante.\n" +
            "Revisá en Ajustes > Datos ARCA que sea un punto de venta habilitado para facturar con web service. Después tocá «Reintentar».",
        AfipErrorFamilia.Receptor =>
            "ARCA no aceptó los datos del cliente (tipo y número de documento, o nombre).\n" +
            "Tocá «Reintentar» y elegí «Corregir y reintentar»: cambiás el documento, el nombre y la condición frente al IVA, y el comprobante se emite con esos datos sin tocar importes ni productos. Si no hace falta facturarlo, " + Descartar + ".",
        AfipErrorFamilia.NumeroInexistente =>
            "ARCA confirmó que este comprobante nunca se emitió: el número que tenía reservado no existe en sus registros.\n" +
            "Tocá «Reintentar» y elegí «Emitir ahora»: se emite con un número nuevo. Si lo enviaste hace pocos minutos, PRIRATO te avisa cuánto esperar. Si ya lo emitiste por otro medio, " + Descartar + ".",
        AfipErrorFamilia.Otro =>
            "PRIRATO no pudo terminar de emitir este comprobante.\n" +
            "Tocá «Reintentar»: si hay dudas de que ARCA ya lo haya autorizado, primero te propone «Verificar ahora». Si ARCA confirma que no lo tiene, te ofrece «Emitir ahora». Si sigue fallando, pasale a soporte el mensaje de ARCA.",
        _ => string.Empty,
    };

    /// <summary>
    /// El texto de la guía, o <c>null</c> si no hay error que explicar. Es lo que aparece debajo del
    /// mensaje crudo de ARCA, allí donde el comprobante pendiente o la venta falla.
    /// </summary>
    internal static string? Explicar(string? error)
    {
        var familia = Clasificar(error);
        // Null only for empty or whitespace input. Every non-empty error yields some guidance.
        return familia is AfipErrorFamilia.Ninguno ? null : Guia(familia);
    }

    /// <summary>Solo la primera línea de la guía: es lo que entra en la celda de la bandeja de
    /// pendientes, que es estrecha y no admite varias líneas sin reventar el alto de la fila.</summary>
    internal static string? QueOcurrio(string? error)
    {
        var guia = Explicar(error);
        if (guia is null)
            return null;
        var salto = guia.IndexOf('\n');
        // Each guidance text has exactly one '\n' separating what happened from what to do, so
        // this returns the first sentence group. Text without '\n' is returned whole.
        return salto < 0 ? guia : guia[..salto];
    }

    /// <summary>
    /// El mensaje crudo de ARCA, acotado para una línea de tooltip o de celda. ARCA suele devolver
    /// varios comprobantes rechazados pegados en un solo texto; para la pista de soporte alcanza y
    /// sobra el inicio.
    /// </summary>
    internal static string? MensajeDeArca(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
            return null;
        var texto = error.Trim();
        // Example: a 450-character message keeps its first 400 characters plus "…", 401 in all. A
        // message of 400 or fewer characters is only trimmed.
        return texto.Length <= MaximoCaracteresArca ? texto : texto[..MaximoCaracteresArca] + "…";
    }

    /// <summary>
    /// La guía envuelta en renglones cortos para un tooltip, o <c>null</c> si no hay guía.
    /// </summary>
    internal static string? ParaTooltip(string? error)
    {
        var guia = Explicar(error);
        return guia is null ? null : Envolver(guia);
    }

    // La fecha se detecta por la regla de antigüedad de los reintentos, por la frase de rechazo de
    // fecha o por el código 10016 cuando AfipService lo reconoce como rechazo por fecha.
    private static bool EsFecha(string textoNormalizado, string original)
        => AfipPendienteReintentoPolicy.IndicaRevisionPorAntiguedad(original) ||
           textoNormalizado.Contains("rechazo la fecha del comprobante", StringComparison.Ordinal) ||
           (textoNormalizado.Contains("10016", StringComparison.Ordinal) &&
            AfipService.EsRechazoPorFecha(10016, original));

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so the keywords must match the casing the
    /// normalization produces.
    /// </summary>
    private static bool ContieneAlguna(string texto, params string[] claves)
        => claves.Any(clave => texto.Contains(clave, StringComparison.Ordinal));

    // Corte por palabras en ancho fijo: el tooltip no tiene ancho propio y se alarga en horizontal.
    // Los renglones vacíos se conservan para que los párrafos queden separados.
    private static string Envolver(string texto)
    {
        var lineas = new List<string>();
        // CRLF is unified first so that Windows line breaks do not leave a stray '\r' inside a
        // word.
        foreach (var renglon in texto.Replace("\r\n", "\n").Split('\n'))
        {
            var actual = new StringBuilder();
            foreach (var palabra in renglon.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A word longer than AnchoTooltip is never split. It goes on its own line, which
                // may exceed the width.
                if (actual.Length > 0 && actual.Length + 1 + palabra.Length > AnchoTooltip)
                {
                    lineas.Add(actual.ToString());
                    actual.Clear();
                }
                if (actual.Length > 0)
                    actual.Append(' ');
                actual.Append(palabra);
            }
            // Added even when empty, so a blank source line stays a blank line between paragraphs.
            lineas.Add(actual.ToString());
        }
        return string.Join("\n", lineas);
    }
}
