/*
 * Reduces a Markdown knowledge sheet to the text a desktop operator should read. FilterForDesktop
 * splits the content into lines, skips every "## " section whose normalized heading is in the
 * exclusion set, and passes each remaining line through SanitizeLine. SanitizeLine replaces
 * internal window and file names with public wording. It then splits the line into sentences and
 * drops those that ShouldExcludeSentence flags as support-staff instructions, escalation talk or
 * change narration. A flag carried from one sentence to the next also drops continuation sentences
 * that follow an excluded narration sentence. Sheets whose path contains "mantenimiento/version-"
 * are not filtered by the version and redesign pattern.
 */
using System.Text.RegularExpressions;

namespace sistemaStock.Services;

internal static class SupportKnowledgeEvidenceFilter
{
    /// <summary>
    /// Headings are matched by exact ordinal comparison against the output of
    /// LocalSupportKnowledgeService.Normalize, so an entry only matches if it equals that output
    /// character for character.
    /// </summary>
    private static readonly HashSet<string> ExcludedSections = new(StringComparer.Ordinal)
    {
        "alcance",
        "datos a pedir",
        "escalar a humano cuando",
        "limites",
        "objetivo",
        "palabras clave",
        "regla de soporte",
        "regla para responder",
        "seguridad",
        "submodulos que suelen confundirse"
    };

    /// <summary>
    /// Keys include the backticks, so only code-formatted mentions are replaced; a bare window name
    /// in plain text stays as written.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> InternalNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["`AddProductoVenta`"] = "**Ingreso múltiple**",
            ["`CajaMovimientoWindow`"] = "la pantalla de movimientos de caja",
            ["`ConfirmarVenta`"] = "la pantalla de cobro",
            ["`EmitirNotaWindow`"] = "el asistente de notas",
            ["`HistorialPrintOptionsWindow`"] = "las opciones de impresión del historial",
            ["`ImportarProductosWindow`"] = "el asistente de importación",
            ["`IngresoManual`"] = "**Ingreso manual**",
            ["`NuevoProducto`"] = "el editor de productos",
            ["`SeleccionarFacturaNota`"] = "la búsqueda de comprobantes",
            ["`VariantesDialog`"] = "la pantalla de variantes"
        };

    /// <summary>
    /// Matched against normalized sentences; the optional "*" or "_" lets a bolded version number
    /// such as "version **3.2" match as well as "version 3.2".
    /// </summary>
    private static readonly Regex ChangeNarration = new(
        @"\bversi[oó]n\s*[\*_]*\s*\d+(?:\.\d+)*|presentaci[oó]n renovada|pantalla renovada|dise[ñn]o renovado|nuevo dise[ñn]o",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored at the start, so it only catches sentences that open with "la mejora" or "las
    /// mejoras", not mentions later in the sentence.
    /// </summary>
    private static readonly Regex ImprovementNarration = new(
        @"^(?:la|las) mejoras?\b",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Tested on the raw sentence with IgnoreCase, and reused per ";" clause so that only the
    /// matching clauses are removed.
    /// </summary>
    private static readonly Regex AssistantDirectedClause = new(
        @"\bno promet(?:er|as|a)\b|\bno invent(?:ar|es|e)\b|\bno afirm(?:ar|es|e)\b|\bresponder que\b",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Empty or whitespace content returns an empty string. A null sourcePath means the sheet is
    /// neither skipped nor treated as a change sheet.
    /// </summary>
    public static string FilterForDesktop(string content, string? sourcePath = null)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        // Esta hoja registra una decisión de seguimiento, no conocimiento
        // utilizable por el operario.
        if (sourcePath?.EndsWith(
                "ventas/seguimiento-demos-vencidas.md",
                StringComparison.OrdinalIgnoreCase) == true)
        {
            return string.Empty;
        }

        // CRLF is folded to LF before splitting; a lone "\r" line ending is not treated as a
        // break.
        var lines = content.Replace("\r\n", "\n").Split('\n');
        var filtered = new List<string>(lines.Length);
        // Stays set until the next "## " heading, so "### " subheadings inside an excluded section
        // are dropped with it.
        var excludedSection = false;
        var isChangeSheet = sourcePath?.Contains(
            "mantenimiento/version-",
            StringComparison.OrdinalIgnoreCase) == true;

        foreach (var originalLine in lines)
        {
            var trimmedEnd = originalLine.TrimEnd();
            // A heading that is not excluded clears the flag and falls through, so the heading
            // line itself is kept.
            if (trimmedEnd.StartsWith("## ", StringComparison.Ordinal))
            {
                var sectionName = LocalSupportKnowledgeService.Normalize(trimmedEnd[3..].Trim());
                excludedSection = ExcludedSections.Contains(sectionName);
                if (excludedSection)
                {
                    continue;
                }
            }

            if (excludedSection)
            {
                continue;
            }

            var sanitized = SanitizeLine(trimmedEnd, isChangeSheet);

            // Conservar líneas en blanco originales; las líneas que quedaron
            // vacías tras la limpieza no se agregan.
            if (!string.IsNullOrWhiteSpace(sanitized) || string.IsNullOrWhiteSpace(trimmedEnd))
            {
                filtered.Add(sanitized);
            }
        }

        // Dropped sections can leave several blank lines in a row; any run of three or more
        // newlines collapses to a single blank line.
        return Regex.Replace(
            string.Join("\n", filtered).Trim(),
            @"\n{3,}", "\n\n", RegexOptions.CultureInvariant);
    }

    private static string SanitizeLine(string line, bool isChangeSheet)
    {
        var sanitized = line;

        foreach (var (internalName, publicName) in InternalNames)
        {
            sanitized = sanitized.Replace(internalName, publicName, StringComparison.Ordinal);
        }

        sanitized = Regex.Replace(sanitized, @"\s+sin enviarl[oa] por WhatsApp", "",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        sanitized = Regex.Replace(
            sanitized,
            "el mirror local durante el periodo habilitado",
            "el modo offline disponible",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        // The backticks are optional, so both `dbkey.dat` and dbkey.dat become the same phrase.
        sanitized = Regex.Replace(sanitized, @"`?(database\.db\.enc|dbkey\.dat)`?", "archivos internos de la base",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        sanitized = Regex.Replace(sanitized, "instrucciones internas", "información privada del sistema",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // Headings and blank lines return after the name replacements but before the sentence
        // filtering below.
        if (string.IsNullOrWhiteSpace(sanitized) || sanitized.StartsWith('#'))
        {
            return sanitized;
        }

        // The lookbehind keeps the punctuation on each sentence. A decimal such as "1.5" is not
        // split because no whitespace follows its dot.
        var sentences = Regex.Split(sanitized, @"(?<=[.!?])\s+");
        var kept = new List<string>(sentences.Length);
        var changeNarration = false;

        foreach (var sentence in sentences)
        {
            var normalizedSentence = LocalSupportKnowledgeService.Normalize(sentence);
            var shouldExclude = ShouldExcludeSentence(sentence, isChangeSheet);
            if (shouldExclude)
            {
                // La continuación sólo evita repetir el contexto borrado. Una
                // frase posterior e independiente debe poder conservarse.
                changeNarration = changeNarration
                    || (!isChangeSheet && ChangeNarration.IsMatch(normalizedSentence))
                    || ImprovementNarration.IsMatch(normalizedSentence)
                    || IsNarrationContinuation(normalizedSentence);
                continue;
            }

            // Example: "Desde la version 2.0 cambió la pantalla. Tambien conserva los atajos.
            // Cobrá con F5." The first sentence is excluded and sets the flag. The second starts
            // with "tambien " and is dropped. The third is kept and clears the flag.
            if (changeNarration && IsNarrationContinuation(normalizedSentence))
            {
                continue;
            }

            changeNarration = false;
            var withoutDirectedClauses = RemoveAssistantDirectedClauses(sentence);
            // RemoveAssistantDirectedClauses returns the same instance when nothing matched, so
            // only altered sentences receive a closing period.
            kept.Add(ReferenceEquals(withoutDirectedClauses, sentence)
                ? sentence
                : ConPuntoFinal(withoutDirectedClauses));
        }

        // Sentences are rejoined with single spaces, so the original spacing between them is not
        // kept.
        return string.Join(" ", kept).TrimEnd();
    }

    /// <summary>
    /// Expects normalized input. Each word must be followed by a space, so a sentence that is only
    /// "tambien" does not count.
    /// </summary>
    private static bool IsNarrationContinuation(string normalizedSentence)
    {
        return normalizedSentence.StartsWith("tambien ", StringComparison.Ordinal)
            || normalizedSentence.StartsWith("ademas ", StringComparison.Ordinal)
            || normalizedSentence.StartsWith("conserva ", StringComparison.Ordinal)
            || normalizedSentence.StartsWith("conservan ", StringComparison.Ordinal);
    }

    private static string ConPuntoFinal(string sentence)
    {
        return sentence.Length > 0 && ".!?".Contains(sentence[^1]) ? sentence : sentence + ".";
    }

    /// <summary>
    /// Example: "Revisá la caja; no prometas plazos." splits into two clauses. The second matches
    /// and is removed, which leaves "Revisá la caja", and the caller then appends the period.
    /// </summary>
    private static string RemoveAssistantDirectedClauses(string sentence)
    {
        if (!AssistantDirectedClause.IsMatch(sentence))
        {
            return sentence;
        }

        // Las cláusulas separadas por ";" son indicaciones para quien atiende,
        // no explicación que el operario necesite leer.
        var clauses = sentence.Split(';')
            .Where(clause => !AssistantDirectedClause.IsMatch(clause))
            .ToArray();
        return string.Join(";", clauses).TrimEnd(';', ' ');
    }

    private static bool ShouldExcludeSentence(string sentence, bool isChangeSheet)
    {
        // A sentence that normalizes to blank is never excluded, so whitespace fragments pass
        // through.
        var normalized = LocalSupportKnowledgeService.Normalize(sentence);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (normalized.StartsWith("si preguntan ", StringComparison.Ordinal)
            || normalized.StartsWith("si piden ", StringComparison.Ordinal)
            || normalized.StartsWith("segui el asistente ", StringComparison.Ordinal))
        {
            return true;
        }

        if (!isChangeSheet && ChangeNarration.IsMatch(normalized))
        {
            return true;
        }

        if (ImprovementNarration.IsMatch(normalized))
        {
            return true;
        }

        // These are plain substring checks on the normalized sentence, so a phrase matches even
        // inside a longer one.
        if (new[]
            {
                "canal seguro",
                "se pondra en contacto",
                "contacto a la brevedad",
                "acceso remoto",
                "deriva el caso",
                "escalar el caso",
                "escala el caso",
                "escalar al equipo",
                "escala al equipo",
                "avisa al equipo",
                "confirmalo con el equipo",
                "interno de jalrafen sistemas",
                "instrucciones internas de la ia"
            }.Any(normalized.Contains))
        {
            return true;
        }

        // Both conditions are required: a request verb and a detail noun. "pedi una captura" is
        // excluded, while "registra la venta" has no detail noun and is kept.
        return Regex.IsMatch(normalized, @"\b(pedi|pedir|registra|registrar|envia|enviar|adjunta|adjuntar|indica|indicar)\b", RegexOptions.CultureInvariant)
                && Regex.IsMatch(normalized, @"\b(captura|video|version|hora exacta|hora del problema|mensaje exacto|cantidad de pcs|pcs afectadas|sucursal|operaciones pendientes)\b", RegexOptions.CultureInvariant);
    }
}
