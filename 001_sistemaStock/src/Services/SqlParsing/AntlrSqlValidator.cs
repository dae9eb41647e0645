using System.Collections.Generic;

namespace sistemaStock.Services.SqlParsing
{
    /// <summary>
    /// Referencia a una columna del SQL. Preserva el calificador como aparece (alias o nombre de tabla)
    /// para no confundir una misma columna de tablas distintas.
    /// </summary>
    public record ColumnReference(string? Qualifier, string Name);

    /// <summary>
    /// Tables, aliases and columns found in the SQL, and whether it has a LIMIT; Error holds the
    /// reason when Success is false.
    /// </summary>
    public record AntlrSqlValidationResult(
        bool Success,
        string? Error,
        IReadOnlyCollection<string> Tables,
        IReadOnlyDictionary<string, string> Aliases,
        IReadOnlyCollection<ColumnReference> Columns,
        bool HasLimit
    );
}
