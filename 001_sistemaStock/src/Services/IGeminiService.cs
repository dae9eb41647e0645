using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Services;

/// <summary>
/// Asistente IA: consultas sobre la app, respuestas directas del modelo y consultas con adjuntos.
/// </summary>
public interface IGeminiService
{
    Task<QueryResult> ProcesarConsultaAsync(string consulta, CancellationToken cancellationToken = default, string previousContext = "");

    Task<string> GenerateContentDirectAsync(string prompt, CancellationToken cancellationToken = default, string? context = null, bool pureMode = false);

    Task<string> GenerateContentWithMediaAsync(string prompt, IReadOnlyList<MediaAttachment> attachments, CancellationToken cancellationToken = default, string? context = null, bool pureMode = false);

    void InvalidateProductCache();

    void ReapplyQuotaFromPlan();
}
