using System.Collections.Generic;

namespace sistemaStock.Models;

/// <summary>
/// Corpus local de soporte tal como se embebe comprimido en la aplicación.
/// </summary>
public sealed class SupportKnowledgeCorpus
{
    public int SchemaVersion { get; set; }

    public string? SourceRevision { get; set; }

    public int ArticleCount { get; set; }

    public List<SupportKnowledgeArticle>? Articles { get; set; }
}
