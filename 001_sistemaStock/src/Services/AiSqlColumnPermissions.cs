/*
 * Decides whether an AI-generated query plan touches cost data or cash tables. CostColumnsByTable
 * lists cost columns per table and CashTables lists cash tables, both matched case-insensitively
 * after CleanTable strips quoting. ReferencesCostColumn checks a plan's selected columns, filter
 * columns and ORDER BY text, splitting each into identifier words with NamesCostColumn.
 */
using System.Collections.Generic;

namespace sistemaStock.Services;

internal static class AiSqlColumnPermissions
{
    private static readonly Dictionary<string, HashSet<string>> CostColumnsByTable = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Productos"] = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Precio", "PrecioUnitario" },
        ["VentaItems"] = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "CostoUnitarioAlVender" }
    };

    private static readonly HashSet<string> CashTables = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "CajaSesiones",
        "CajaMovimientos"
    };

    public static bool IsCashTable(string table)
        => CashTables.Contains(CleanTable(table));

    public static bool IsCostColumn(string table, string column)
    {
        return !string.IsNullOrWhiteSpace(column)
            && CostColumnsByTable.TryGetValue(CleanTable(table), out var costColumns)
            && costColumns.Contains(column.Trim());
    }

    /// <summary>
    /// A plan on a table with no listed cost columns is never flagged, even when its column texts
    /// contain '*'.
    /// </summary>
    public static bool ReferencesCostColumn(AiSqlQueryPlan? plan)
    {
        if (plan is null)
            return false;

        string table = CleanTable(plan.Table);
        if (!CostColumnsByTable.TryGetValue(table, out var costColumns))
            return false;

        if (plan.Columns != null)
        {
            foreach (var column in plan.Columns)
            {
                if (NamesCostColumn(column, costColumns))
                    return true;
            }
        }

        if (plan.Filters != null)
        {
            foreach (var filter in plan.Filters)
            {
                if (filter is not null && NamesCostColumn(filter.Column, costColumns))
                    return true;
            }
        }

        return NamesCostColumn(plan.OrderBy, costColumns);
    }

    /// <summary>
    /// Splits the text at every character other than a letter, digit or underscore and tests each
    /// word exactly: "SUM(p.Precio)" yields "SUM", "p" and "Precio" and matches, while
    /// "PrecioVenta" is a single word and does not. Any '*' counts as a match, treated as naming
    /// every column.
    /// </summary>
    private static bool NamesCostColumn(string? text, HashSet<string> costColumns)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var word = new System.Text.StringBuilder();
        bool Matches()
        {
            if (word.Length == 0)
                return false;

            string current = word.ToString();
            word.Clear();
            return costColumns.Contains(current);
        }

        foreach (char ch in text)
        {
            if (ch == '*')
                return true;

            if (char.IsLetterOrDigit(ch) || ch == '_')
            {
                word.Append(ch);
                continue;
            }

            if (Matches())
                return true;
        }

        // Tests the last word, which has no trailing separator to trigger the check inside the
        // loop.
        return Matches();
    }

    /// <summary>
    /// Strips surrounding whitespace, backticks, double or single quotes and square brackets, so
    /// "[Productos]" and "`Productos`" both become "Productos"; null becomes an empty name.
    /// </summary>
    private static string CleanTable(string? table)
        => (table ?? string.Empty).Trim().Trim('`', '"', '[', ']', '\'').Trim();
}

public record AiSqlFilter(string Column, string Operator, string Value);

public record AiSqlQueryPlan(
    string Table,
    IReadOnlyList<string> Columns,
    IReadOnlyList<AiSqlFilter>? Filters = null,
    int? Limit = null,
    string? OrderBy = null,
    bool OrderDescending = false,
    bool AllowCostColumns = false);

public record AiSqlExecutionResult(
    bool Success,
    string Message,
    string? NormalizedSql,
    IReadOnlyList<Dictionary<string, object?>>? Rows,
    int AppliedLimit,
    bool FromPlan);
