using sistemaStock.Models;
using System.Text.RegularExpressions;

namespace sistemaStock.Services;

/// <summary>
/// Determina qué tipo de pregunta recibe la base de soporte: conocimiento
/// estable, datos operativos reales o ambos. También habilita una respuesta
/// controlada cuando el tema no existe localmente, evitando que todas las
/// preguntas irrelevantes queden atrapadas por un umbral de búsqueda.
/// </summary>
public static class SupportKnowledgeQueryRouter
{
    /// <summary>
    /// Matched as substrings of the normalized query, so "como" also hits "comodín" and "configur"
    /// covers every form of the verb.
    /// </summary>
    private static readonly string[] ProcedureMarkers =
    {
        "como", "donde", "pasos", "procedimiento", "configur", "crear", "agregar",
        "cargar", "imprimir", "exportar", "importar", "abrir", "cerrar", "hacer", "puedo",
        "no me deja", "error", "falla", "recuperar", "ajustar", "cambiar", "editar",
        "activar", "desactivar", "reponer", "reingreso", "reingresar", "diferencia entre", "que informe"
    };

    private static readonly string[] LiveDataMarkers =
    {
        "que productos", "listar", "lista de", "total", "vendi", "ventas de",
        "gane", "ganancia de", "precio de", "hay productos", "stock de"
    };

    // "mostrar" describe una instrucción de interfaz cuando el usuario pregunta
    // "cómo mostrar/ver ...". Sólo es un dato operativo si el mismo mensaje pide
    // un valor concreto (producto, venta, caja, cliente, etc.).
    private static readonly string[] AmbiguousLiveDataMarkers = { "cuanto", "cuantos", "mostrar", "mostrame" };
    private static readonly string[] DataNouns =
    {
        "venta", "vendi", "vendo", "producto", "stock", "ganancia", "gane", "gano",
        "caja", "cliente", "factura", "compra", "gasto", "deuda", "saldo", "ingreso",
        "egreso", "cobro", "articulo"
    };

    /// <summary>
    /// Returns Support, Data, Mixed or OutOfScope. The top match below score 10 counts as no local
    /// hit, and OutOfScope is returned only when neither procedure nor data markers appear.
    /// </summary>
    public static SupportKnowledgeQueryRoute Classify(
        string query,
        IReadOnlyList<SupportKnowledgeMatch>? matches)
    {
        var normalized = LocalSupportKnowledgeService.Normalize(query);
        var asksProcedure = ContainsProcedureMarker(normalized);
        var asksLiveData = ContainsLiveDataMarker(normalized);

        if (matches is null || matches.Count == 0 || matches[0].Score < 10)
        {
            return asksProcedure && !asksLiveData
                ? SupportKnowledgeQueryRoute.Support
                : asksLiveData ? SupportKnowledgeQueryRoute.Data : SupportKnowledgeQueryRoute.OutOfScope;
        }

        // Word conjunctions such as "y" signal a second question, which pushes a procedure+data
        // query to Mixed.
        var hasAdditionalQuestion = Regex.IsMatch(normalized, @"\b(y|tambien|ademas)\b", RegexOptions.CultureInvariant);
        // Checked before marker combinations because "que informe" is itself a procedure marker
        // and the query may also hold data words.
        if (normalized.StartsWith("que informe ", StringComparison.Ordinal))
        {
            // Las preguntas "qué informe ..." siempre se responden con la base
            // de soporte.
            return SupportKnowledgeQueryRoute.Support;
        }

        if (normalized.Contains("reingreso al stock", StringComparison.Ordinal)
            || normalized.Contains("diferencia entre", StringComparison.Ordinal))
        {
            // Estas preguntas describen el comportamiento del módulo y no
            // constituyen una consulta de datos operativos.
            return SupportKnowledgeQueryRoute.Support;
        }

        // "como veo el total de ventas" starts with "como" and has no conjunction, so it stays
        // Support; "total de ventas y como lo exporto" becomes Mixed.
        if (asksProcedure && asksLiveData)
        {
            // Sólo se combina con datos operativos cuando hay una pregunta
            // adicional o el mensaje no arranca como un procedimiento.
            return hasAdditionalQuestion || !StartsWithProcedureMarker(normalized)
                ? SupportKnowledgeQueryRoute.Mixed
                : SupportKnowledgeQueryRoute.Support;
        }

        if (asksProcedure)
        {
            return SupportKnowledgeQueryRoute.Support;
        }

        // Los temas conceptuales (ej. "qué es margen") pueden tener un score
        // bajo aun cuando la base contiene la respuesta correcta. Sólo puentear
        // a datos operativos cuando el mensaje realmente pregunta un dato.
        return asksLiveData ? SupportKnowledgeQueryRoute.Data : SupportKnowledgeQueryRoute.Support;
    }

    public static bool LooksLikeProcedureRequest(string query)
    {
        return ContainsProcedureMarker(LocalSupportKnowledgeService.Normalize(query));
    }

    private static bool ContainsProcedureMarker(string normalizedQuery)
    {
        return ProcedureMarkers.Any(marker => normalizedQuery.Contains(
            LocalSupportKnowledgeService.Normalize(marker), StringComparison.Ordinal));
    }

    private static bool ContainsLiveDataMarker(string normalizedQuery)
    {
        if (LiveDataMarkers.Any(marker =>
                normalizedQuery.Contains(LocalSupportKnowledgeService.Normalize(marker), StringComparison.Ordinal)))
        {
            return true;
        }

        // These words count only alongside a data noun; "como mostrar la barra" stays procedural
        // while "cuanto vendi" is data.
        return AmbiguousLiveDataMarkers.Any(marker => normalizedQuery.Contains(marker, StringComparison.Ordinal))
            && DataNouns.Any(noun => normalizedQuery.Contains(noun, StringComparison.Ordinal));
    }

    private static bool StartsWithProcedureMarker(string normalizedQuery)
    {
        // The trailing space requires a whole first word, so "comodin ..." does not count as
        // starting with "como".
        return ProcedureMarkers.Any(marker => normalizedQuery.StartsWith(
            LocalSupportKnowledgeService.Normalize(marker) + " ", StringComparison.Ordinal));
    }
}
