/*
 * Immutable records for a titled table with row cells, column weights and numeric-column indexes,
 * and for label-value pairs.
 */
using System.Collections.Generic;

namespace sistemaStock.Helpers
{
internal sealed record ReporteCajaPdfSection(
    string Title,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<float> Weights,
    IReadOnlySet<int> NumericColumns);

internal sealed record ReporteCajaPdfKpi(string Label, string Value);
}
