/*
 * Provides a key normalizer and a record that summarizes history continuity, with a Spanish
 * description for the user.
 */
using Microsoft.Extensions.Hosting;
using sistemaStock.Services.Catalogo;

namespace sistemaStock.Services;

internal static class StringHelper
{
    /// <summary>
    /// Null, empty or whitespace-only input gives an empty string. Any other value is trimmed and
    /// upper-cased invariantly, so " abc " becomes "ABC".
    /// </summary>
    public static string NormalizeKey(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
}

internal sealed record HistoryContinuityState(
    bool Local,
    int Pending,
    int Blocked,
    int HistoryDays,
    IReadOnlyDictionary<string,string> Operations)
{
    /// <summary>
    /// Only the local case uses the counts and the day range.
    /// </summary>
    internal string Description => Local
        ? $"Copia local · últimos {HistoryDays} días. {Pending} operaciones por sincronizar; {Blocked} requieren revisión. " +
          "Se conserva este historial hasta completar la sincronización; puede no incluir cambios de otras PC."
        : "Conectado a la nube. Historial actualizado.";
    internal static readonly HistoryContinuityState Online = new(false, 0, 0, 0, new Dictionary<string,string>());
}
