using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

/// <summary>
/// Detección y recuperación de respuestas en que el modelo volcó al chat su
/// propio razonamiento, metadatos o prompt interno en vez de la respuesta al
/// cliente. Es una junta de seguridad determinística: cubre filtrados de modelo
/// como encabezados <c>CONTEXT:</c>, <c>GOAL:</c>, bloques
/// <c>System Instruction</c> o síntesis de la regla anti-metadatos.
/// </summary>
internal static class PromptLeakageSanitizer
{
    public static bool LooksLikePromptLeakage(string? text, bool allowStructuredJson = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // All checks run on the lowercased text, and the marker lists are written in lowercase to
        // match it.
        var lower = text.ToLowerInvariant();
        // Versión sin tildes para comparar las frases marcadoras.
        var normalized = new string(lower.Normalize(NormalizationForm.FormD)
            .Where(character => char.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            .ToArray());

        // Markers match anywhere in the text, not only at the start of a line, so an inline
        // "context:" is enough.
        if (ContainsMetaBlock(lower))
        {
            return true;
        }

        // Credential-looking tokens and pairs like "password=..." count as leakage even when
        // allowStructuredJson is true.
        if (Regex.IsMatch(normalized,
            @"\b(?:AIza[0-9a-z_-]{20,}|sk-(?:proj-)?[0-9a-z_-]{20,}|eyj[a-z0-9_-]{20,})\b|-----begin\s+(?:rsa|ec|openssh|private)\s+key-----|\b(?:password|contrasena|api[_ -]?key|token|secret)\s*[:=]\s*\S+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return true;
        }

        // Un objeto "capacidades" con los campos internos de capacidades se
        // trata como fuga.
        if (Regex.IsMatch(lower, @"""capacidades""\s*:\s*\{", RegexOptions.CultureInvariant)
            && Regex.IsMatch(lower, @"""(?:gestion_de_ventas|gestion_financiera|gestion_de_contactos|soporte_adicional)""\s*:", RegexOptions.CultureInvariant))
        {
            return true;
        }

        // El volcado de cadena de pensamiento emite etiquetas en la primera
        // columna, con Markdown opcional. Las listas simples y los ejemplos de
        // código dentro de la respuesta conservan sangría o prefijos de lista.
        if (Regex.IsMatch(
            lower,
            @"(?m)^\s*(\*\s*)?(role|system instruction|instruction|context|goal|objective|analysis|selected response|available data|language|general stock review|direct and complete\?|rioplatense formal/professional\?|no lunfardo/vulgarity\?)\s*:",
            RegexOptions.CultureInvariant))
        {
            return true;
        }

        // && binds tighter than ||, so allowStructuredJson only waives the key-and-colon check. A
        // line starting with a SQL verb is leakage either way. The key check is not anchored, so
        // "table:" anywhere trips it.
        if (!allowStructuredJson && Regex.IsMatch(
            lower,
            @"(?i)(?:""|')?(system|developer|assistant|instructions?|reasoning|analysis|sql|table|columns|filters|available[_ ]data)(?:""|')?\s*[:=]",
            RegexOptions.CultureInvariant)
            || Regex.IsMatch(
                lower,
                @"(?im)^\s*(select|insert|update|delete|drop|alter|create)\b",
                RegexOptions.CultureInvariant))
        {
            return true;
        }

        // Respondió al planificador SQL interno o al esquema de datos en vez de
        // al cliente. Son marcadores del prompt/instrucciones internos y nunca
        // aparecen en una respuesta honesta del asistente.
        if (new[] { "inventory and sales assistant", "functional support assistant",
                "formal and professional rioplatense spanish", "direct, complete, single message",
                "no mention of research or later responses", "use only the provided evidence",
                "brief paragraph or up to", "no scope, limits, escalation",
                "if evidence is insufficient", "the user wants to know",
                "direct and complete? yes", "rioplatense formal/professional? yes",
                "no lunfardo/vulgarity? yes",
                "available data:",
                "si preguntan", "system prompt", "prompt interno", "prompt del sistema",
                "instrucciones del sistema", "internal prompt", "system instructions",
                "developer message", "mensaje del desarrollador", "chain of thought",
                "internal reasoning", "razonamiento interno", "scratchpad", "planificador sql",
                "criterios de evaluacion", "criterios de evaluación", "tone check",
                "datos a pedir", "escalar a humano", "equipo de soporte", "contacto a la brevedad",
                "instrucciones internas", "sql planner", "planificador sql", "plan sql",
                "plan sql seguro", "comandos sql", "consultas sql", "sentencias sql",
                "estructura de la base", "modelo de datos", "manual interno",
                "modo seguro", "ejecucion segura", "ejecución segura",
                "only use provided json", "summarize results from", "generate up to 4 follow-up questions" }
            .Any(phrase => lower.Contains(phrase) || normalized.Contains(phrase)))
        {
            return true;
        }
        return false;
    }

    public static bool IsSafeGeneratedValue(string? value, int maxLength = 512)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength)
        {
            return false;
        }
        // Control characters include newline and tab, so any multi-line value is rejected.
        if (value.Any(char.IsControl))
        {
            return false;
        }
        // Checked without allowStructuredJson, so JSON-looking "key:" pairs always fail.
        return !LooksLikePromptLeakage(value);
    }

    /// <summary>
    /// Marcadores de bloques de metadato filtrados: etiquetas de "role" o
    /// <c>System Instruction</c>, encabezados de "ToneCheck/Draft/Address", y el
    /// trío de documentos. Son términos que no aparecen jamás en una respuesta
    /// honesta del asistente de stock.
    /// </summary>
    private static bool ContainsMetaBlock(string lower)
    {
        return new[] { "role:", "system instruction:", "selected response:", "context:",
            "goal:", "objective:", "analysis:", "tone check:", "address:", "json mentioned?",
            // Preguntas de autoevaluación que el modelo deja en la respuesta.
            "missing data handled?", "numeric values unchanged?",
            // Encabezados de la planificación y de la autocrítica que se
            // filtraron junto con el borrador (#875).
            "columns requested:", "listing:", "draft:",
            "self-correction:", "self correction:", "correction:", "feedback:",
            "*tone check:", "*draft:", "*address:", "drafting the final steps:",
            "drafting the final answer:",
            "document 1 (", "document 2 (", "document 3 (" }
            .Any(lower.Contains);
    }

    /// <summary>
    /// Detecta una línea de auto-gobierno (Role/ToneCheck/Draft/Address y sus
    /// variantes en Markdown) dentro de un párrafo. Compara contra el texto ya
    /// <see cref="Normalize">normalizado</see>. Compartido entre la extracción y
    /// la confirmación, así ambas clasifican el mismo marcador de forma idéntica.
    /// </summary>
    public static bool IsMetaBlockParagraph(string paragraph, string normalized)
    {
        if (string.IsNullOrWhiteSpace(paragraph))
        {
            return false;
        }
        if (string.IsNullOrEmpty(normalized))
        {
            // Callers may pass an empty normalized string to have it computed here.
            normalized = Normalize(paragraph);
        }
        if (ContainsMetaBlock(normalized))
        {
            return true;
        }
        return new[] { "user role", "user request", "constraint", "functional support assistant for prirato",
            "inventory and sales assistant", "rioplatense formal", "rioplatense spanish",
            // Marcadores internos del tono del chat; no aparecen jamás en una
            // respuesta honesta del asistente.
            "no slang (lunfardo)", "no lunfardo/vulgarity",
            // Remanentes en Markdown de la planificación filtrada (#875).
            "self-correction:", "self correction:", "*draft:", "*tone:", "*tone check:",
            "*address:", "*format:", "*rule:", "*language:", "*direct and complete?",
            "*rioplatense formal/professional?", "*no lunfardo/vulgarity?",
            "*user role:", "*user request:", "*constraint" }
            .Any(marker => normalized.Contains(marker));
    }

    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Lowercase, decompose, then drop combining marks: "Contraseña" becomes "contrasena".
        var lower = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        return new string(lower.Where(character => char.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark).ToArray());
    }

    /// <summary>
    /// Recupera una respuesta visible del cliente cuando el modelo primero
    /// enumera su razonamiento y después entrega el texto final bajo un encabezado
    /// como <c>Drafting the Final Steps:</c>. Si falta una sección limpia, devuelve
    /// cadena vacía para que el llamador pueda seleccionar un respaldo seguro.
    /// </summary>
    public static string ExtractSafeResponse(string? text, bool allowStructuredJson = false)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // CRLF becomes LF so that the blank-line splits below see "\n\n".
        var normalizedSource = text.Replace("\r\n", "\n").Trim();
        // Text without leakage comes back with only its line endings unified and its ends trimmed.
        if (!LooksLikePromptLeakage(normalizedSource, allowStructuredJson))
        {
            return normalizedSource;
        }

        // The heading must stand alone on its line, with optional #, >, *, - prefixes and bold
        // markers. Everything before it is discarded.
        var draftHeading = Regex.Match(normalizedSource,
            @"(?im)^\s*[#>*-]*\s*\**(?:drafting\s+(?:the\s+)?final\s+(?:steps|answer)|final\s+answer|respuesta\s+final)\**\s*:\s*\**\s*$",
            RegexOptions.CultureInvariant);
        if (draftHeading.Success)
        {
            var draft = RemoveRepeatedTrailingBlock(normalizedSource[(draftHeading.Index + draftHeading.Length)..].Trim());
            // The draft is checked again. If it still leaks, the result is empty rather than
            // falling back to paragraph filtering.
            return LooksLikePromptLeakage(draft, allowStructuredJson) ? string.Empty : draft;
        }

        // Blank lines holding up to two spaces also separate paragraphs. Other whitespace-only
        // lines do not.
        var paragraphs = normalizedSource.Split(new[] { "\n\n", "\n \n", "\n  \n" }, StringSplitOptions.None);
        var kept = new List<string>(paragraphs.Length);
        var hasUserFacingContent = false;
        var droppedMetaBeforeContent = 0;
        foreach (var rawParagraph in paragraphs)
        {
            var paragraph = rawParagraph.TrimEnd();
            // Backticks are removed so that a marker in inline code, such as `Draft:`, still
            // matches.
            var normalized = Normalize(paragraph).Replace("`", string.Empty, StringComparison.Ordinal);
            var isMeta = IsMetaBlockParagraph(paragraph, normalized);

            if (!hasUserFacingContent)
            {
                // Mientras no aparezca el primer párrafo visible, todo lo que
                // parezca planificador es razonamiento filtrado y se descarta.
                // Las líneas vacías también se ignoran.
                if (!isMeta && !string.IsNullOrWhiteSpace(paragraph))
                {
                    hasUserFacingContent = true;
                    droppedMetaBeforeContent = 0;
                    kept.Add(paragraph);
                }
                continue;
            }

            if (isMeta)
            {
                // Un bloque de metadato entre párrafos reales se descarta y deja
                // en su lugar un único separador vacío (#875).
                if (droppedMetaBeforeContent != 0)
                {
                    // The empty entry becomes an extra blank line after the join. It is added only
                    // if a paragraph was kept after the first one since the last separator, so
                    // consecutive meta blocks add at most one.
                    kept.Add(string.Empty);
                    droppedMetaBeforeContent = 0;
                }
                continue;
            }

            if (!string.IsNullOrWhiteSpace(paragraph))
            {
                kept.Add(paragraph);
                droppedMetaBeforeContent++;
            }
        }

        // Every paragraph was meta or blank. Returning empty lets the caller choose its fallback.
        if (!hasUserFacingContent)
        {
            return string.Empty;
        }
        // Checked again after joining, because secrets or SQL lines can sit inside a paragraph
        // that is not meta.
        var cleaned = RemoveRepeatedTrailingBlock(string.Join("\n\n", kept).Trim());
        return LooksLikePromptLeakage(cleaned, allowStructuredJson) ? string.Empty : cleaned;
    }

    /// <summary>
    /// Elimina un último bloque que repite el final del texto anterior. Sólo se
    /// compara contra bloques completos separados por una línea en blanco.
    /// </summary>
    private static string RemoveRepeatedTrailingBlock(string text)
    {
        var blocks = text.Split(new[] { "\n\n" }, StringSplitOptions.None);
        if (blocks.Length < 2)
        {
            return text;
        }

        var tail = blocks[^1].Trim();
        var withoutTail = string.Join("\n\n", blocks[..^1]).TrimEnd();
        // Example: "A\n\nB\n\nB" gives "A\n\nB". Only one trailing repeat is removed per call, and
        // an empty last block never strips anything.
        return tail.Length > 0 && withoutTail.EndsWith(tail, StringComparison.Ordinal)
            ? withoutTail
            : text;
    }
}
