/*
 * Holds the data shapes behind the reports view's sales history: a filter record, page-size and
 * section options, a top-client row, export options, and the bindable history row, which works out
 * permissions, tooltips and formatted dates from data set when the row is created. Among the
 * setters shown, only the last-attempt timestamp raises change notifications, for itself and its
 * formatted text. The page collector turns the queued rows of a page into priority-ordered
 * candidates, building any row that is not yet built, and computes the 1-based position of the
 * first row shown.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Immutable filter values. Text fields start empty and Moneda starts as "TODAS", so only
        /// the ids, the offline sync ids, PointPaymentVentaIds and the amount bounds can be null
        /// when unset.
        /// </summary>
        internal sealed record HistorialFilter
        {
            public long? VentaId { get; init; }
            public long? VentaOrigenId { get; init; }
            public long? RemitoOrigenId { get; init; }
            /// <summary>
            /// Offline sync ids of the linked documents, kept so that after a cloud/local switch the
            /// ids above can be checked against the same documents.
            /// </summary>
            public string VentaOfflineSyncId { get; init; }
            public string VentaOrigenOfflineSyncId { get; init; }
            public string RemitoOrigenOfflineSyncId { get; init; }
            public string Moneda { get; init; } = "TODAS";
            public string Metodo { get; init; } = "";
            public string Numero { get; init; } = "";
            public HashSet<long> PointPaymentVentaIds { get; init; }
            public string Cliente { get; init; } = "";
            public string Fiscal { get; init; } = "";
            public string TipoFactura { get; init; } = "";
            /// <summary>
            /// The bounds are nullable, so a missing bound is kept distinct from a bound of zero.
            /// </summary>
            public decimal? Minimo { get; init; }
            public decimal? Maximo { get; init; }
            public string Vendedor { get; init; } = "";
            public bool SoloConProblemaAfip { get; init; }
        }

        private sealed class PageSizeOption
        {
            public PageSizeOption(int value, string displayName)
            {
                Value = value;
                DisplayName = displayName;
            }
            public int Value { get; }
            public string DisplayName { get; }
        }

        public class TopClienteVm
        {
            public string Cliente { get; init; } = "";
            public int Cantidad { get; init; }
            public decimal Monto { get; init; }
            /// <summary>
            /// Formats Monto with the es-AR culture, which is created again on every read.
            /// </summary>
            public string MontoDisplay => DecimalFormatExtensions.ToCurrencyClean(Monto, CultureInfo.CreateSpecificCulture("es-AR"));
        }

        private sealed record InformesSeccionOpcion(string Header, TabItem Tab);

        internal sealed record OpcionesExportVentas(int? LimiteRanking, bool IncluirSinVentas);

        public partial class VentaHistorialItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing field, so that the property setter can raise notifications.
            /// </summary>
            private DateTime? _ultimoIntentoPendiente;
            internal string OfflineSyncId { get; set; }
            internal int IdentitySucursalId { get; set; }
            
            public long VentaId { get; init; } 
            
            public bool EsNota { get; init; } 
            
            public long? NotaId { get; init; }
            
            public string NumeroFiscal { get; init; }
            
            public long? NumeroFiscalValor { get; init; }
            
            public string NotaEstado { get; init; }

            public string NotaPdfPath { get; init; }

            public long? TipoCbteAfip { get; init; }

            public long? Cae { get; init; }

            public int? PuntoVentaAfip { get; init; }

            public decimal TotalPesos { get; init; }

            public decimal TotalMoneda { get; init; }

            public string MetodoPago { get; init; }

            public string RazonSocialReceptor { get; init; }

            public long? NroDocReceptor { get; init; }

            public long? AfipPendienteId { get; init; }

            /// <summary>
            /// Settable, and Pendiente depends on it.
            /// </summary>
            public AfipPendienteEstado? EstadoAfip { get; set; }

            public DateTime? FechaCreacionPendiente { get; init; }

            public string UltimoErrorPendiente { get; init; }

            public DateTime? UltimoIntentoPendiente
            {
                get => _ultimoIntentoPendiente;
                set
                {
                    _ultimoIntentoPendiente = value;
                    // The formatted text is derived from this value, so it is notified too;
                    // without the second call a bound date label would keep showing the old text.
                    OnProp(nameof(UltimoIntentoPendiente));
                    OnProp(nameof(UltimoIntentoPendienteFormateada));
                }
            }

            public bool EsPresupuesto { get; init; }

            public bool EsRemito { get; init; }

            public long RemitoId { get; init; }

            public long? VentaOrigenId { get; init; }

            public string EstadoRemito { get; init; }

            public bool RemitoImpactaStock { get; init; }

            /// <summary>
            /// Compares against the enum member's name as a string, so EstadoRemito must hold
            /// exactly "Emitido" for a remito to be cancellable.
            /// </summary>
            public bool PuedeAnularRemito => EsRemito && EstadoRemito == nameof(RemitoEstado.Emitido);

            /// <summary>
            /// All three conditions must hold: the row is a remito, its origin is Directo and its
            /// state string is "Emitido".
            /// </summary>
            public bool PuedeConvertirRemito
                => EsRemito
                   && OrigenRemito == RemitoOrigen.Directo
                   && EstadoRemito == nameof(RemitoEstado.Emitido);

            public bool PuedeGenerarRemitoDesdeVenta => !EsNota && !EsPresupuesto && !EsRemito;

            public string NotaTipo { get; init; }

            public bool NotaEsFiscal { get; init; }

            public string NotaLetra { get; init; }

            public int? NotaPuntoVenta { get; init; }

            public long? NotaNumeroComprobante { get; init; }

            public string NotaNumeroInterno { get; init; }

            public bool NotaTienePdf { get; set; }

            public string NotaCreadaPor { get; init; }

            /// <summary>
            /// Notes defer to NotaEsFiscal. Other rows are fiscal if TipoCbteAfip is positive, or
            /// failing that if a CAE exists. For example, TipoCbteAfip 0 with a null Cae gives
            /// false, while a null TipoCbteAfip with Cae 123 gives true.
            /// </summary>
            public bool EsComprobanteFiscal
            {
                get
                {
                    if (EsNota)
                        return NotaEsFiscal;

                    if (TipoCbteAfip is > 0)
                        return true;

                    return Cae is not null;
                }
            }

            public bool PuedeEliminarNotaDesdeHistorial => !EsNota;

            /// <summary>
            /// True only when a pending id exists and the state is known and not Aprobado. A null
            /// state gives false even when the id is set.
            /// </summary>
            public bool Pendiente => AfipPendienteId is not null && EstadoAfip is not null and not AfipPendienteEstado.Aprobado;

            /// <summary>
            /// Non-note rows can always be deleted; notes only when they carry a NotaId.
            /// </summary>
            public bool PermiteEliminar => !EsNota || NotaId is not null;

            /// <summary>
            /// Notes are checked first and get the notes-section message. Other rows get the
            /// factura or venta text, depending on EsComprobanteFiscal.
            /// </summary>
            public string EliminarTooltip => EsNota
                ? "Gestioná las notas desde la sección Notas."
                : PermiteEliminar
                    ? EsComprobanteFiscal
                        ? "Eliminar esta factura del historial."
                        : "Eliminar esta venta del historial."
                    : !EsNota
                        ? "No es posible eliminar este registro."
                        : "La nota no posee un identificador válido.";
            public string VendedorNombre { get; init; }
            public string VendedorRol { get; init; }
            public string NotaEliminarTooltip => "Gestioná las notas desde la sección Notas.";

            // Normaliza la fecha a la hora visual de Argentina.
            private static DateTime NormalizeDbUtcToLocal(DateTime dt)
                => ArgentinaTimeHelper.ToArgentinaTime(dt);

            /// <summary>
            /// Converts only when Kind is Utc or Local. Unspecified values come back unchanged.
            /// </summary>
            private static DateTime NormalizeVisualDateTime(DateTime dt)
                => dt.Kind != DateTimeKind.Unspecified
                    ? NormalizeDbUtcToLocal(dt)
                    : dt;

            /// <summary>
            /// Unlike NormalizeVisualDateTime, this converts whatever the Kind, then formats as
            /// dd/MM/yyyy HH:mm. A null date gives an empty string.
            /// </summary>
            public string FechaCreacionPendienteFormateada
                => FechaCreacionPendiente is { } dt
                    ? NormalizeDbUtcToLocal(dt).ToString("dd/MM/yyyy HH:mm")
                    : string.Empty;

            public string UltimoIntentoPendienteFormateada
                => UltimoIntentoPendiente is { } dt
                    ? NormalizeDbUtcToLocal(dt).ToString("dd/MM/yyyy HH:mm")
                    : string.Empty;

            public DateTime? FechaOrden { get; init; }

            public string FormatoTicket { get; init; }

            public string FormatoVistaSeleccionado { get; set; }
        }

        internal sealed partial class HistorialPageCollector
        {
            /// <summary>
            /// When the page queue is empty, it falls back to the _first queue. UnorderedItems has
            /// no set order, so entries are sorted by priority with the _order comparer. Rows
            /// without a built item are created from their source and amounts, and each creation is
            /// counted in PresentationCount.
            /// </summary>
            public HistorialPage Finish(HistorialReadSnapshot snapshot)
            {
                var empty = _page.Count == 0;
                var candidates = (empty ? _first : _page).UnorderedItems.OrderBy(p => p.Priority, _order)
                    .Select(p =>
                    {
                        var item = p.Element.Item;
                        if (item is null)
                        {
                            PresentationCount++;
                            item = CreateHistorialItem(p.Element.Source, p.Element.Imports);
                        }
                        return new HistorialCandidate(item, p.Priority);
                    }).ToArray();
                // 1-based index of the first row. With _before, _candidates 50 and 20 candidates
                // it gives 31. Otherwise, with _total 120 and _candidates 20, it gives 101. An
                // empty page gives 1.
                var first = empty ? 1
                    : _before ? _candidates - candidates.Length + 1
                    : _total - _candidates + 1;
                // A total of zero forces the first index to 0. Sellers are sorted. Selection is
                // passed on only when exactly one row matched, and is null otherwise.
                return new(candidates, _total, _commercial, _amount, _total == 0 ? 0 : first,
                    _sellers.OrderBy(s => s).ToArray(), snapshot)
                {Selection = _selectionMatches == 1 ? _selection : null, AmountIncomplete = _amountIncomplete};
            }

            /// <summary>
            /// True for null, empty or whitespace, or for an exact ordinal match with the "all"
            /// value. With "TODAS" as the all value, "TODAS" gives true but "todas" gives false.
            /// </summary>
            internal static bool IsAllOrEmpty(string value, string all)
                => string.IsNullOrWhiteSpace(value) || value == all;

            /// <summary>
            /// Queued row as read in Finish. Item may be null until Finish builds it from Source
            /// and Imports.
            /// </summary>
            private readonly record struct PendingRow(
                VentaHistorialItem Item,
                HistorialVentaDto Source,
                HistorialImportesResumen Imports);
        }
    }
}
