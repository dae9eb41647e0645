namespace sistemaStock.Helpers;

/// <summary>
/// Resultado de revisar la bitácora de CAE: los registros que ya estaban en la base (y se
/// cerraron) y los que la base no tiene.
/// </summary>
internal sealed record AfipEmisionJournalReconciliacion(
    IReadOnlyList<AfipEmisionJournalEntry> Cerradas,
    IReadOnlyList<AfipEmisionJournalEntry> SinRegistrar);
