/*
 * Defines two helper types nested in Ventas. PresupuestoVentaData supplies the confirmation data
 * for a quote: it has no payment, no change and EsPresupuesto set to true. It also holds static
 * helpers that turn free-text VAT conditions and document types into fixed labels or numeric
 * codes. CarritoColumnVisibilityOption describes one cart grid column whose visibility can be
 * toggled, and it builds the ColumnVisibilitySelection for that column.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using IOPath = System.IO.Path;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        private sealed partial class PresupuestoVentaData : IConfirmarVentaData
        {
            /// <summary>
            /// One shared empty, non-null payment list, so no instance has to allocate its own.
            /// </summary>
            private static readonly IReadOnlyList<PagoDetalle> PagosVacios = Array.Empty<PagoDetalle>();

            /// <summary>
            /// The paid amount and the change are fixed to empty text and zero, so a quote never
            /// shows a payment.
            /// </summary>
            public string MontoPagadoFormateado => string.Empty;
            public decimal Vuelto => 0m;
            public string VueltoFormateado => string.Empty;
            public string DomicilioReceptor => _domicilioReceptor;
            public bool ImprimirAhora => _imprimir;
            public int CantCopias => _copias;
            public string VendedorNombre => _vendedorNombre;
            public bool MostrarVendedorEnComprobante => _mostrarVendedor;
            /// <summary>
            /// Computed again on every read from the current _tipoDocSeleccionado, so it follows
            /// any later change to that field.
            /// </summary>
            public int TipoDocReceptorAfipCodigo => MapearTipoDocumentoAfip(_tipoDocSeleccionado);
            public long NumeroDocumentoReceptorLong => _nroDocLong;
            /// <summary>
            /// Computed again on every read from _condicionIva through MapearCondicionIvaCodigo
            /// below.
            /// </summary>
            public int CondIvaRecCodigo => MapearCondicionIvaCodigo(_condicionIva);
            public string NumeroInterno => _numeroInterno;
            public string EmisorRazonSocial => _emisorRazonSocial;
            public string EmisorDomicilio => _emisorDomicilio;
            public string EmisorCondicionIva => _emisorCondicionIva;
            public string EmisorBusinessName => _emisorBusinessName;
            public string EmisorBusinessAddress => _emisorBusinessAddress;
            public string EmisorIngresosBrutos => _emisorIngresosBrutos;
            public string EmisorProvincia => _emisorProvincia;
            public string EmisorCuit => _emisorCuit;
            public DateTime? EmisorFechaInicioActividades => _emisorFechaInicio;
            public int PuntoVentaAfip => _puntoVentaAfip;
            public bool EsPresupuesto => true;

            /// <summary>
            /// Null or blank input gives "Consumidor Final". Other input is trimmed, and the checks
            /// below run in order, so the first match wins. Text that matches nothing comes back
            /// trimmed but otherwise unchanged; for example " monotributista " becomes
            /// "Monotributo".
            /// </summary>
            private static string NormalizarCondicionIva(string? condicion)
            {
                if (string.IsNullOrWhiteSpace(condicion))
                    return "Consumidor Final";

                var c = condicion.Trim();
                if (c.Equals("Consumidor Final", StringComparison.OrdinalIgnoreCase))
                    return "Consumidor Final";

                // Because of this order, text that contains both "RESPONSABLE" and "EXENT" becomes
                // "IVA Responsable Inscripto".
                if (c.Contains("RESPONSABLE", StringComparison.OrdinalIgnoreCase))
                    return "IVA Responsable Inscripto";

                if (c.Contains("MONOT", StringComparison.OrdinalIgnoreCase))
                    return "Monotributo";

                if (c.Contains("EXENT", StringComparison.OrdinalIgnoreCase))
                    return "Exento";

                return c;
            }

            /// <summary>
            /// Null or blank input gives "Cons. Final". The trimmed text is then tested by
            /// case-insensitive substring checks in order, and the first hit wins. For example,
            /// "Pasaporte" fails the CUIT, CUIL and DNI checks and then matches "PAS".
            /// </summary>
            private static string NormalizarTipoDocumento(string? tipo)
            {
                if (string.IsNullOrWhiteSpace(tipo))
                    return "Cons. Final";

                var t = tipo.Trim();
                if (t.Equals("Cons. Final", StringComparison.OrdinalIgnoreCase))
                    return "Cons. Final";

                if (t.Contains("CUIT", StringComparison.OrdinalIgnoreCase))
                    return "CUIT";

                if (t.Contains("CUIL", StringComparison.OrdinalIgnoreCase))
                    return "CUIL";

                if (t.Contains("DNI", StringComparison.OrdinalIgnoreCase))
                    return "DNI";

                if (t.Contains("PAS", StringComparison.OrdinalIgnoreCase))
                    return "Pasaporte";

                // These short checks match any text that contains those two letters anywhere, so
                // they must stay after the longer checks above.
                if (t.Contains("LE", StringComparison.OrdinalIgnoreCase))
                    return "L.E.";

                if (t.Contains("LC", StringComparison.OrdinalIgnoreCase))
                    return "L.C.";

                return t;
            }

            /// <summary>
            /// The input is not trimmed, and matching is by case-insensitive substring.
            /// "RESPONSABLE" is tested before "EXENT" and "MONOT", which is a different order from
            /// NormalizarCondicionIva. For example, "IVA Responsable Inscripto" gives 1 and
            /// "Monotributo" gives 6.
            /// </summary>
            private static int MapearCondicionIvaCodigo(string? condicion)
            {
                if (string.IsNullOrWhiteSpace(condicion))
                    return 5;

                if (condicion.Contains("RESPONSABLE", StringComparison.OrdinalIgnoreCase))
                    return 1;

                if (condicion.Contains("EXENT", StringComparison.OrdinalIgnoreCase))
                    return 4;

                if (condicion.Contains("MONOT", StringComparison.OrdinalIgnoreCase))
                    return 6;

                // These checks return the same value as the final fallback, so null, blank and any
                // unmatched text all give 5.
                if (condicion.Contains("CONSUMIDOR FINAL", StringComparison.OrdinalIgnoreCase))
                    return 5;

                if (condicion.Equals("Consumidor Final", StringComparison.OrdinalIgnoreCase))
                    return 5;

                return 5;
            }
        }

        /// <summary>
        /// An immutable descriptor for one cart column. It joins a stable Id to its DataGridColumn,
        /// its default visibility and flags that tie the column to variants or to several price
        /// lists.
        /// </summary>
        private sealed class CarritoColumnVisibilityOption
        {
            public CarritoColumnVisibilityOption(
                string id,
                string fallbackDisplayName,
                DataGridColumn column,
                bool defaultVisible,
                bool requiresVariants,
                bool requiresMultiplePriceLists)
            {
                Id = id;
                FallbackDisplayName = fallbackDisplayName;
                Column = column;
                DefaultVisible = defaultVisible;
                RequiresVariants = requiresVariants;
                RequiresMultiplePriceLists = requiresMultiplePriceLists;
            }

            public string Id { get; }
            public string FallbackDisplayName { get; }
            public DataGridColumn Column { get; }
            public bool DefaultVisible { get; }
            public bool RequiresVariants { get; }
            public bool RequiresMultiplePriceLists { get; }

            /// <summary>
            /// The visible name comes from the column header's ToString. When the header is null or
            /// blank, FallbackDisplayName is used, so a column with no header text still gets a
            /// label. The default visibility and the requested visibility are both passed on.
            /// </summary>
            public ColumnVisibilitySelection CreateSelection(bool isVisible)
            {
                var displayName = Column.Header?.ToString();
                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = FallbackDisplayName;

                return new ColumnVisibilitySelection(Id, displayName, DefaultVisible, isVisible);
            }
        }
    }
}
