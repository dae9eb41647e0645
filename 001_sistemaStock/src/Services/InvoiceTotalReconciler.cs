/*
 * Reconciles a printed invoice total with the sum of its line subtotals, within a tolerance. It
 * tries the plain sum first and then the sum with each line's IVA percent applied, in both cases
 * plus any other taxes.
 */
namespace sistemaStock.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Conciliación del comprobante impreso contra la suma de sus líneas.</summary>
internal static class InvoiceTotalReconciler
{
    public static InvoiceTotalReconciliation Reconcile(
        decimal? printed, IEnumerable<InvoiceTotalLine> lines,
        decimal tolerance, decimal? otrosTributos = null)
    {
        var all = lines as IReadOnlyCollection<InvoiceTotalLine> ?? lines.ToArray();
        var lineTotal = all.Sum(l => l.Subtotal);
        // A null IvaPercent counts as 0%; for example a subtotal of 100 at 21 contributes 121.
        var taxedTotal = all.Sum(l => l.Subtotal *
            (1 + (l.IvaPercent ?? 0m) / 100m));

        if (printed is null)
            return new InvoiceTotalReconciliation(
                InvoiceTotalStatus.NoPrintedTotal, null, lineTotal, taxedTotal);

        tolerance = Math.Abs(tolerance);
        var tributos = otrosTributos ?? 0m;
        // The sign of the tolerance is ignored. The taxed comparison is tried only when some line
        // has a positive IVA percent, so an untaxed invoice can only Match or Mismatch.
        var status =
            Math.Abs(printed.Value - (lineTotal + tributos)) <= tolerance
                ? InvoiceTotalStatus.Matches
                : all.Any(l => l.IvaPercent is > 0) &&
                  Math.Abs(printed.Value - (taxedTotal + tributos)) <= tolerance
                    ? InvoiceTotalStatus.MatchesWithTax
                    : InvoiceTotalStatus.Mismatch;
        return new InvoiceTotalReconciliation(status, printed, lineTotal, taxedTotal);
    }
}
