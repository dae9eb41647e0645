/*
 * Gathers history rows into one bounded, sorted page along with running counts. Callers feed rows
 * through Add (raw DTOs) or AddItem (built items). Both paths bump a shared sequence counter,
 * tally total, commercial count, amount and sellers, and hand a sort key to Enqueue. Enqueue keeps
 * at most the page size in a priority queue that evicts the worst-placed row. When paging around
 * an anchor, it also keeps the first page in _first and drops rows on the wrong side of the
 * anchor. Under the default order, rows that are neither notas nor remitos skip item construction
 * and are queued as pending DTOs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        internal sealed partial record HistorialQuery
        {
        }

        /// <summary>
        /// Sort key for one row; the collector fills Sequence from its running counter, which grows
        /// by one for each row added.
        /// </summary>
        internal readonly record struct HistorialOrder(
            IComparable Primary, DateTime Fecha, long Numero, long VentaId, long NotaId, long RemitoId, long Sequence);

        internal sealed record HistorialCandidate(VentaHistorialItem Item, HistorialOrder Order);
        internal sealed record HistorialPage(
            IReadOnlyList<HistorialCandidate> Rows, int TotalCount, int CommercialCount, decimal Amount,
            int FirstRow, IReadOnlyList<string> Sellers, HistorialReadSnapshot Snapshot)
        {
            internal HistorialCandidate? Selection { get; init; }
            internal HistoryContinuityState Continuity { get; init; } = HistoryContinuityState.Online;
            internal HistorialFilter AppliedFilter { get; init; }
            internal bool AmountIncomplete { get; init; }
            internal int ScannedRows { get; init; }
            internal int PresentedRows { get; init; }
            internal double VisitAndCollectMs { get; init; }
            internal double FinalizePageMs { get; init; }
        }

        internal sealed partial class HistorialPageCollector
        {
            private readonly HistorialQuery _query;
            private readonly int _size;
            /// <summary>
            /// When set, only rows on one side of this candidate's key enter the page, chosen by
            /// _before.
            /// </summary>
            private readonly HistorialCandidate? _anchor;
            private readonly bool _before;
            private readonly IComparer<HistorialOrder> _order;
            /// <summary>
            /// Bounded page heap; its comparer makes the row farthest from the anchor dequeue
            /// first, so eviction keeps the rows nearest the anchor (or nearest the start when
            /// there is no anchor).
            /// </summary>
            private readonly PriorityQueue<PendingRow, HistorialOrder> _page;
            /// <summary>
            /// Keeps the first _size rows in order regardless of the anchor; it is filled only when
            /// an anchor exists.
            /// </summary>
            private readonly PriorityQueue<PendingRow, HistorialOrder> _first;
            private readonly HashSet<string> _sellers = new(StringComparer.OrdinalIgnoreCase);
            private readonly bool _deferPresentation;
            private int _total;
            private int _commercial;
            private int _candidates;
            private decimal _amount;
            private bool _amountIncomplete;
            /// <summary>
            /// Incremented once per row by both paths, including rows AddItem then rejects by
            /// filter.
            /// </summary>
            private long _sequence;
            private HistorialCandidate? _selection;
            private int _selectionMatches;
            internal int PresentationCount { get; private set; }

            public HistorialPageCollector(HistorialQuery query, int size, HistorialCandidate? anchor = null, bool before = false)
            {
                _query = query;
                // A requested size of 0 becomes 1, and a size above
                // MaxVentasConsultadasPorPeriodoProblemas is cut down to it.
                _size = Math.Clamp(size, 1, MaxVentasConsultadasPorPeriodoProblemas);
                _anchor = anchor; _before = before; _order = Comparer<HistorialOrder>.Create((a, b) => CompareHistoryOrder(a, b, query.Descending));
                // Forward example: with size 2 and rows ordered A, B, C, adding C makes it the
                // heap minimum, so it is dequeued and A and B remain.
                _page = new PriorityQueue<PendingRow, HistorialOrder>(Comparer<HistorialOrder>.Create((a, b) => (_before ? 1 : -1) * _order.Compare(a, b)));
                _first = new PriorityQueue<PendingRow, HistorialOrder>(Comparer<HistorialOrder>.Create((a, b) => -_order.Compare(a, b)));
                _deferPresentation = CanDeferPresentation(query.SortKey, query.Filter);
            }

            internal static bool CanDeferPresentation(string sortKey, HistorialFilter f)
                // Presentation is deferred only for the default order with no value/problem filter.
                => sortKey == "FechaHora"
                   && !f.SoloConProblemaAfip
                   && (f.Moneda == "TODAS" || f.Moneda == "ALL")
                   && f.VentaId is null && f.VentaOrigenId is null && f.RemitoOrigenId is null
                   && f.Minimo is null && f.Maximo is null
                   && string.IsNullOrWhiteSpace(f.Numero) && string.IsNullOrWhiteSpace(f.Cliente)
                   && Same(f.Metodo, "Todos") && Same(f.Fiscal, "Todos") && Same(f.TipoFactura, "Todas") && Same(f.Vendedor, "Todos");

            public void Add(HistorialVentaDto row, HistorialImportesResumen imports)
            {
                // The exact selected row is intercepted before the page-size rejection so it is
                // never pruned by its neighbors.
                var selection = _query.Selection;
                // The cheap check runs first; the probe item is built only for likely matches.
                if (selection is not null && MayBeSameHistoryDocument(selection, row))
                {
                    var probe = CreateHistorialItem(row, imports, comprobarPdf: false);
                    DocumentOriginScope.Stamp(probe);
                    if (SameHistoryDocument(selection, probe) && MatchesHistorial(probe, _query.Filter))
                    {
                        _selectionMatches++;
                        // Sequence + 1 is the value the next increment assigns to this same row,
                        // so the selection's key matches the one queued for it.
                        _selection = new HistorialCandidate(probe,
                            HistoryOrder(probe, _query.SortKey, _query.Filter, _sequence + 1));
                    }
                }
                // Notas, remitos and every row under a non-default order or filter are built into
                // items now and pass through AddItem's filter.
                if (!_deferPresentation || row.EsNota || row.EsRemito)
                {
                    PresentationCount++;
                    AddItem(CreateHistorialItem(row, imports, comprobarPdf: false));
                    return;
                }
                _sequence++;
                _sellers.Add(!string.IsNullOrWhiteSpace(row.Vendedor) ? row.Vendedor.Trim()
                    : string.Equals(row.VendedorRol, "Administrador", StringComparison.OrdinalIgnoreCase)
                        ? "Administrador" : "Sin vendedor");
                _total++;
                if (!row.EsPresupuesto) // budgets never amounted here
                {
                    _commercial++;
                    var totals = HistorialTotals(row, imports);
                    if (totals.Item3) _amountIncomplete = true;
                    else _amount += totals.Item1;
                }
                var fecha = row.FechaOrden ?? TryParseFecha(row.FechaHora) ?? DateTime.MinValue;
                // Under the default order the date fills both Primary and Fecha, and a null NotaId
                // becomes 0.
                var key = new HistorialOrder(fecha, fecha, ParseHistoryNumber(row.NumeroInterno), row.VentaId, row.NotaId ?? 0, row.RemitoId, _sequence);
                // Queued with the item left null, keeping the raw row and imports instead.
                Enqueue(new PendingRow(null, row, imports), key);
            }

            internal void AddItem(VentaHistorialItem item)
            {
                _sequence++;
                // Sellers are gathered before the filter check, so the seller list also covers
                // rows the filter hides.
                _sellers.Add(item.VendedorDisplay);
                if (!MatchesHistorial(item, _query.Filter)) return;
                _total++;
                // Remitos are counted in total/sellers but excluded from the commercial amount.
                if (!item.EsPresupuesto && !item.EsRemito)
                {
                    _commercial++;
                    var amount = HistorialAmount(item, _query.Filter.Moneda);
                    // A missing amount in the chosen currency flags the total as incomplete rather
                    // than adding zero.
                    if (amount is null) _amountIncomplete = true;
                    else _amount += amount.Value;
                }
                var key = HistoryOrder(item, _query.SortKey, _query.Filter, _sequence);
                Enqueue(new PendingRow(item, null, null), key);
            }

            private void Enqueue(PendingRow candidate, HistorialOrder key)
            {
                if (_anchor is not null)
                {
                    // Every row is offered to _first before the anchor test, so the first page is
                    // known even while paging away from it.
                    _first.Enqueue(candidate, key);
                    if (_first.Count > _size) _first.Dequeue();
                    var cmp = _order.Compare(key, _anchor.Order);
                    // Backward keeps only rows strictly before the anchor; forward keeps rows
                    // after it, plus the anchor's own key only when IncludeAnchor is set.
                    if (_before ? cmp >= 0 : cmp < 0 || (cmp == 0 && !_query.IncludeAnchor)) return;
                }
                // Counts rows that passed the anchor test, including ones evicted by the next
                // line.
                _candidates++;
                _page.Enqueue(candidate, key);
                if (_page.Count > _size) _page.Dequeue();
            }
        }
    }
}
