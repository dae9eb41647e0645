namespace sistemaStock.Helpers;

/// <summary>
/// Conteos que la migración Nube→local audita.
/// </summary>
public sealed record CloudMigrationCounts(
    bool BranchMerge,
    int? CloudUsers,
    int? CloudBusinessRows,
    int? SourceUsers,
    int? SourceBranchRows,
    int? CloudBranchRows);
