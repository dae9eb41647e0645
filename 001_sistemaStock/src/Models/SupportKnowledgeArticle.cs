using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>
/// Artículo del corpus local de soporte.
/// </summary>
public sealed record SupportKnowledgeArticle(
    string Id,
    string Title,
    string Content,
    IReadOnlyList<string> Keywords,
    string SourcePath);
