using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>
/// Artículo de soporte que coincide con una consulta, con su puntaje y los motivos.
/// </summary>
public sealed record SupportKnowledgeMatch(
    SupportKnowledgeArticle Article,
    int Score,
    IReadOnlyList<string> Reasons);
