using System.Collections.Generic;

namespace sistemaStock.Services;

/// <summary>
/// Base de conocimiento de soporte funcional del sistema.
/// </summary>
public interface ISupportKnowledgeService
{
    bool IsAvailable { get; }

    IReadOnlyList<Models.SupportKnowledgeMatch> Search(string query, int maxResults = 3);

    bool CoversAllQueryDomainTerms(string query, Models.SupportKnowledgeArticle article);
}
