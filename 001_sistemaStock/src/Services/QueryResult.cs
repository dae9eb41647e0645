using System.Collections.Generic;

namespace sistemaStock.Services;

/// <summary>
/// Respuesta del asistente: texto, reporte sugerido, datos crudos y metadatos de aclaración,
/// entidades resueltas, sugerencias de seguimiento y soporte.
/// </summary>
public record QueryResult(
    string TextResponse,
    ReportType Report = ReportType.None,
    object? Data = null,
    bool RequiresClarification = false,
    string? SuggestedTerm = null,
    IReadOnlyDictionary<string, string>? ResolvedEntities = null,
    IReadOnlyList<string>? FollowUpHints = null,
    string? AssumedContextNote = null,
    IReadOnlyList<string>? SupportArticleIds = null,
    string? SupportRoute = null);
