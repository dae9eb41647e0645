/*
 * Turns the raw fields of a sales-history record into the strings the history grid shows: date,
 * document type and letter, fiscal number, customer, seller, payment method, total and the ARCA
 * pending status. Each display property reads the record's fields at the moment it is called and
 * stores nothing, and notes, remitos and budgets take their own branches before the invoice logic.
 * The file also holds a column option that ties a grid column to its visibility choice. A stub
 * implementation of IConfirmarVentaData maps the receptor's document-type and VAT-condition text
 * to AFIP numeric codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MSForms = System.Windows.Forms;
using LiveCharts.Wpf;
using LiveCharts;
using LiveCharts.Wpf.Charts.Base;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Drawing;
using sistemaStock.Helpers;
using System.Text.Encodings.Web;
using System.Windows.Data;
using System.Drawing;
using System.Drawing.Imaging;
using QRCoder;
using SkiaSharp;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Ventanas.Exportacion;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SaveFileDialogPdf = Microsoft.Win32.SaveFileDialog;
using SaveFileDialogExcel = Microsoft.Win32.SaveFileDialog;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para Informes.xaml
    /// </summary>
    public partial class Informes : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public partial class VentaHistorialItem : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Settable after construction, while the fields below are init-only and stay fixed
            /// once the row is built.
            /// </summary>
            public string ContinuityLabel { get; set; } = "";
            public string NumeroInterno { get; init; } = string.Empty;
            public string MonedaVenta { get; init; } = "ARS";
            /// <summary>
            /// A sale with no exchange rate given gets a rate of 1, so values in the default "ARS"
            /// currency are unchanged by it.
            /// </summary>
            public decimal Cotizacion { get; init; } = decimal.One;
            public string FechaHora { get; init; } = string.Empty;
            public RemitoOrigen OrigenRemito { get; init; } = RemitoOrigen.Directo;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged for the named property so WPF bindings on this row re-read
            /// it.
            /// </summary>
            private void OnProp(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

            public string FechaHoraFormateada
            {
            	get
            	{
            		// A typed FechaOrden takes precedence over the FechaHora text and is
            		// normalized before formatting to "dd/MM/yyyy HH:mm".
            		if (FechaOrden.HasValue)
            		{
            			return NormalizeVisualDateTime(FechaOrden.Value).ToString("dd/MM/yyyy HH:mm");
            		}
            		// The text is parsed with the invariant culture first and the current culture
            		// second, so both "2024-03-05 14:30" and a local form like "05/03/2024 14:30"
            		// succeed; text neither culture accepts is returned unchanged.
            		if (DateTime.TryParse(FechaHora, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out var parsed) || DateTime.TryParse(FechaHora, CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out parsed))
            		{
            			return DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified).ToString("dd/MM/yyyy HH:mm");
            		}
            		return FechaHora;
            	}
            }

            /// <summary>
            /// For notes an explicit NotaLetra wins; otherwise a letter comes only from a fiscal
            /// note's AFIP code. For other documents only codes 1, 6 and 11 yield a letter, and any
            /// other code or none gives null.
            /// </summary>
            public string LetraFiscal
            {
                get
                {
                    if (EsNota)
                    {
                        if (!string.IsNullOrWhiteSpace(NotaLetra))
                        {
                            return NotaLetra;
                        }

                        // A non-fiscal note with no stored letter gets null, which makes
                        // ConstruirDescripcionNota leave out the letter suffix.
                        return (NotaEsFiscal && TipoCbteAfip.HasValue)
                            ? AfipNotaHelper.ObtenerLetraDesdeCodigo((int)TipoCbteAfip.Value)
                            : null;
                    }

                    return TipoCbteAfip switch
                    {
                        1 => "A",
                        6 => "B",
                        11 => "C",
                        _ => null,
                    };
                }
            }

            /// <summary>
            /// The checks run in a fixed order: note, then remito, then budget, then AFIP code. A
            /// record flagged as more than one kind is labelled by the first match, and a record
            /// with an unknown or missing code falls through to "No fiscal".
            /// </summary>
            public string Tipo
            {
            	get
            	{
                    if (EsNota)
                    {
                        return ConstruirDescripcionNota();
                    }

                    if (EsRemito)
                    {
                        // The comparison with "Emitido" is ordinal and case-sensitive. A remito
                        // whose EstadoRemito is "Pendiente" shows as "Remito (Pendiente)", and one
                        // that is empty or "Emitido" shows as plain "Remito".
                        if (!string.IsNullOrWhiteSpace(EstadoRemito) && !string.Equals(EstadoRemito, "Emitido"))
                        {
                            return $"Remito ({EstadoRemito})";
                        }
                        return "Remito";
                    }
                    if (EsPresupuesto)
                    {
                        return "Presupuesto";
                    }

                    // Copied to a local so the nullable is read once before the code checks below.
                    long? tipoCbteAfip = TipoCbteAfip;
                    if (tipoCbteAfip.HasValue)
                    {
                        long valueOrDefault = tipoCbteAfip.GetValueOrDefault();
                        if (valueOrDefault == 1)
                        {
                            return "Factura A";
                        }
                        if (valueOrDefault == 6)
                        {
                            return "Factura B";
                        }
                        if (valueOrDefault == 11)
                        {
                            return "Factura C";
                        }
                    }

                    return "No fiscal";
                }
            }

            /// <summary>
            /// Puts together the base name, the optional fiscal letter and a non-fiscal marker. A
            /// fiscal "Credito" note with letter "B" gives "Nota de crédito B", and a non-fiscal
            /// debit note with no letter gives "Nota de débito (no fiscal)".
            /// </summary>
            private string ConstruirDescripcionNota()
            {
                string baseNombre = ObtenerNombreBaseNota(NotaTipo);

                // LetraFiscal is read through the property, so a note's explicit letter or its
                // AFIP-derived letter both end up here.
                string sufijoLetra = string.IsNullOrWhiteSpace(LetraFiscal) ? string.Empty : " " + LetraFiscal.Trim();
                string sufijoNoFiscal = NotaEsFiscal ? string.Empty : " (no fiscal)";

                var descripcion = (baseNombre + sufijoLetra + sufijoNoFiscal).Trim();
                return string.IsNullOrWhiteSpace(descripcion) ? "Nota" : descripcion;
            }

            /// <summary>
            /// Matching ignores case and surrounding spaces, so " credito " gives "Nota de
            /// crédito". Empty or unrecognized values fall back to "Nota", and accented inputs such
            /// as "Crédito" do not match.
            /// </summary>
            internal static string ObtenerNombreBaseNota(string tipoNota)
            {
                if (string.IsNullOrWhiteSpace(tipoNota))
                {
                    return "Nota";
                }
                if (tipoNota.Trim().Equals("Credito", StringComparison.OrdinalIgnoreCase))
                {
                    return "Nota de crédito";
                }
                if (tipoNota.Trim().Equals("Debito", StringComparison.OrdinalIgnoreCase))
                {
                    return "Nota de débito";
                }
                return "Nota";
            }

            /// <summary>
            /// USD totals use the number formatter followed by " USD", while any other currency
            /// code is formatted as Argentine pesos with the "es-AR" culture, built anew on every
            /// read.
            /// </summary>
            public string TotalFormateado
            {
                get
                {
                    return MonedaVenta.Equals("USD", StringComparison.OrdinalIgnoreCase)
                        ? $"{CurrencyFormatter.FormatNumber(TotalMoneda, null)} USD"
                        : TotalMoneda.ToCurrencyClean(new CultureInfo("es-AR"));
                }
            }

            /// <summary>
            /// The visible name comes from ClienteNombreHelper, with "Consumidor Final" as its
            /// fallback.
            /// </summary>
            public string Cliente
            {
                get
                {
                    string baseNombre = ClienteNombreHelper.ObtenerNombreVisible(
                        RazonSocialReceptor,
                        MetodoPago,
                        nroDoc: NroDocReceptor,
                        fallback: "Consumidor Final");

                    // The document number is appended only when it is present and positive. A
                    // number of 20123456789 gives "Name (20123456789)", and a null or zero
                    // document leaves the name alone.
                    return NroDocReceptor is > 0
                        ? $"{baseNombre} ({NroDocReceptor.Value})"
                        : baseNombre;
                }
            }

            /// <summary>
            /// Notes show a number only when fiscal and positive; budgets always show "-"; other
            /// records go through the formatted string, the numeric value and the raw text in that
            /// order, ending in "—".
            /// </summary>
            public string NumeroFiscalDisplay
            {
                get
                {
                    if (EsNota)
                    {
                        if (NotaEsFiscal
                            && NotaNumeroComprobante.HasValue
                            && NotaNumeroComprobante.Value > 0)
                        {
                            // The note's own point of sale comes first, then the record's
                            // PuntoVentaAfip, then the configured default. A result of zero or
                            // less is replaced by the configured default, or by 1 when that is not
                            // positive too.
                            var puntoVenta = NotaPuntoVenta.HasValue && NotaPuntoVenta.Value > 0
                                ? NotaPuntoVenta.Value
                                : (PuntoVentaAfip ?? Settings.Default.PuntoVentaAfip);
                            if (puntoVenta <= 0)
                            {
                                puntoVenta = Settings.Default.PuntoVentaAfip > 0 ? Settings.Default.PuntoVentaAfip : 1;
                            }

                            // Point of sale 3 and number 1234 format as "0003-00001234", padded to
                            // 4 and 8 digits.
                            return $"{puntoVenta:D4}-{NotaNumeroComprobante.Value:D8}";
                        }

                        return "—";
                    }
                    if (EsPresupuesto)
                    {
                        return "-";
                    }

                    // A stored number that already contains a dash is taken as pre-formatted and
                    // returned trimmed, ahead of any numeric value.
                    string numeroFiscal = NumeroFiscal;
                    if (!string.IsNullOrWhiteSpace(numeroFiscal))
                    {
                        numeroFiscal = numeroFiscal.Trim();
                        if (numeroFiscal.Contains('-'))
                        {
                            return numeroFiscal;
                        }
                    }

                    // Unlike the note branch, a missing point of sale here is not forced to 1.
                    // Without a positive record or configured value, the number shows alone,
                    // padded to eight digits.
                    if (NumeroFiscalValor.HasValue
                        && NumeroFiscalValor.Value > 0)
                    {
                        var puntoVenta = PuntoVentaAfip.HasValue && PuntoVentaAfip.Value > 0
                            ? PuntoVentaAfip.Value
                            : (Settings.Default.PuntoVentaAfip > 0 ? (int?)Settings.Default.PuntoVentaAfip : null);
                        if (puntoVenta.HasValue)
                        {
                            return $"{puntoVenta.Value:D4}-{NumeroFiscalValor.Value:D8}";
                        }

                        return NumeroFiscalValor.Value.ToString("D8", CultureInfo.InvariantCulture);
                    }

                    // Reached when there is no positive numeric value: any non-empty stored text
                    // without a dash is shown as it is.
                    if (!string.IsNullOrWhiteSpace(numeroFiscal))
                    {
                        return numeroFiscal;
                    }

                    return "—";
                }
            }

            /// <summary>
            /// Notes prefer their creator, then the seller, then the label "Notas". Other records
            /// show the trimmed seller name when there is one and otherwise depend on the role.
            /// </summary>
            public string VendedorDisplay
            {
                get
                {
                    if (EsNota)
                    {
                        if (!string.IsNullOrWhiteSpace(NotaCreadaPor))
                        {
                            return NotaCreadaPor.Trim();
                        }
                        if (!string.IsNullOrWhiteSpace(VendedorNombre))
                        {
                            return VendedorNombre.Trim();
                        }
                        return "Notas";
                    }
                    if (!string.IsNullOrWhiteSpace(VendedorNombre))
                    {
                        return VendedorNombre.Trim();
                    }

                    return string.Equals(VendedorRol, "Administrador", StringComparison.OrdinalIgnoreCase)
                        ? VendedorNombre?.Trim() ?? "Administrador"
                        : "Sin vendedor";
                }
            }

            /// <summary>
            /// Texto listo para mostrar en la grilla indicando el estado técnico de AFIP.
            /// </summary>
            public string EstadoAfipDisplay => EstadoAfip?.ToString() ?? string.Empty;

            /// <summary>
            /// Both ARCA texts are produced only while the record is pending, and are null
            /// otherwise; the guide and the tooltip come from the same last pending error.
            /// </summary>
            public string EstadoArcaGuia => Pendiente ? AfipErrorGuia.Explicar(UltimoErrorPendiente) : null;
            public string EstadoArcaTooltip => Pendiente ? AfipErrorGuia.ParaTooltip(UltimoErrorPendiente) : null;
            /// <summary>
            /// Lets bindings switch the tooltip's visibility on the null check above.
            /// </summary>
            public bool TieneEstadoArcaTooltip => EstadoArcaTooltip != null;
            /// <summary>
            /// The retry button's tooltip always carries the base action text, and the error
            /// explanation is added after a blank line only when one exists.
            /// </summary>
            public string ReintentarTooltip => EstadoArcaTooltip == null
                ? "Reintentar envío a ARCA"
                : "Reintentar envío a ARCA\n\n" + EstadoArcaTooltip;

            /// <summary>
            /// Método de pago principal, sin importes y con múltiples métodos separados con " + ".
            /// </summary>
            public string MetodoPagoDisplay
            {
                get
                {
                    // With no payment method, notes and remitos show "—", while sales show an
                    // empty cell.
                    if (string.IsNullOrWhiteSpace(MetodoPago))
                    {
                        return (EsNota || EsRemito) ? "—" : string.Empty;
                    }

                    // The parsed parts keep only their method names, trimmed and deduplicated
                    // without regard to case. Parts "Efectivo", "efectivo" and "Tarjeta" display
                    // as "Efectivo + Tarjeta", with the first spelling seen kept.
                    var partes = MetodoPagoParser.Parse(MetodoPago);
                    if (partes.Count > 0)
                    {
                        var metodosConImporte = partes
                            .Select(p => p.Metodo?.Trim())
                            .Where(m => !string.IsNullOrWhiteSpace(m))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        if (metodosConImporte.Count > 0)
                        {
                            return string.Join(" + ", metodosConImporte);
                        }
                    }

                    // Reached when parsing yields no named method, so the original text is shown
                    // trimmed.
                    return MetodoPago.Trim();
                }
            }

            /// <summary>
            /// Numeric form of the internal number from ParseHistoryNumber, used so the column can
            /// be ordered as numbers rather than as text.
            /// </summary>
            public long NumeroInternoSorteable => Informes.ParseHistoryNumber(NumeroInterno);
        }

        /// <summary>
        /// Links a history-grid column to a stable id, a display name and its default visibility,
        /// so visibility choices can be listed and applied by id.
        /// </summary>
        private sealed class HistorialColumnOption
        {
            /// <summary>
            /// Id, display name and column are required, and a null for any of them throws
            /// ArgumentNullException.
            /// </summary>
            public HistorialColumnOption(string id, string displayName, DataGridColumn column, bool defaultVisible)
            {
                Id = id ?? throw new ArgumentNullException(nameof(id));
                DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
                Column = column ?? throw new ArgumentNullException(nameof(column));
                DefaultVisible = defaultVisible;
            }

            public string Id { get; }
            public string DisplayName { get; }
            public DataGridColumn Column { get; }
            public bool DefaultVisible { get; }
            /// <summary>
            /// Builds a selection record with the current visibility next to the default, so the
            /// caller can tell which columns differ from the defaults.
            /// </summary>
            public ColumnVisibilitySelection CreateSelection(bool isVisible)
                => new ColumnVisibilitySelection(Id, DisplayName, DefaultVisible, isVisible);
        }

        /// <summary>
        /// Implementación mínima de IConfirmarVentaData.
        /// </summary>
        private class InfoVentaStub : IConfirmarVentaData
        {
            public decimal SaldoFavor { get; set; }
            public decimal Vuelto { get; set; }
            public string TipoCbte { get; set; } = "";
            public bool ImprimirAhora { get; set; }
            public int CantCopias { get; set; }
            public string RazonSocialReceptor { get; set; } = "";
            public string CondicionIvaReceptorSeleccionada { get; set; } = "Consumidor Final";
            public string TipoDocReceptorSeleccionado { get; set; } = "";
            public string NroDocReceptor { get; set; } = "";
            public string MetodoPago { get; set; } = "";
            public IEnumerable<PagoDetalle> PagosDetalle { get; set; } = Enumerable.Empty<PagoDetalle>();
            public string MontoPagadoText { get; set; } = string.Empty;
            public string MontoPagadoFormateado { get; set; } = string.Empty;
            public string VueltoFormateado { get; set; } = string.Empty;
            public string DomicilioReceptor { get; set; } = "";
            public bool MostrarVendedorEnComprobante { get; set; }
            public string VendedorNombre { get; set; } = string.Empty;
            public string EmisorRazonSocial { get; set; } = string.Empty;
            public string EmisorDomicilio { get; set; } = string.Empty;
            public string EmisorCondicionIva { get; set; } = string.Empty;
            public string EmisorBusinessName { get; set; } = string.Empty;
            public string EmisorBusinessAddress { get; set; } = string.Empty;
            public string EmisorIngresosBrutos { get; set; } = string.Empty;
            public string EmisorProvincia { get; set; } = string.Empty;
            public string EmisorCuit { get; set; } = string.Empty;
            public DateTime? EmisorFechaInicioActividades { get; set; }
            public string NumeroInterno { get; set; } = string.Empty;
            public int PuntoVentaAfip { get; set; }
            public bool EsPresupuesto { get; set; }
            /// <summary>Código AFIP del tipo doc. receptor (80=CUIT, 86=CUIL, 96=DNI, etc.). Mapeado desde TipoDocReceptorSeleccionado para la validación de AFIP.</summary>
            public int TipoDocReceptorAfipCodigo => MapTipoDocToCodigo(TipoDocReceptorSeleccionado);
            /// <summary>Código AFIP de la condición IVA del receptor (1..16). Mapeado desde CondicionIvaReceptorSeleccionada.</summary>
            public int CondIvaRecCodigo => MapCondicionIvaToCodigo(CondicionIvaReceptorSeleccionada);
            /// <summary>Nro. de documento del receptor parseado como long (para FECAE).</summary>
            public long NumeroDocumentoReceptorLong
            {
                // Separators are removed before parsing, so "20-12345678-9" gives 20123456789.
                // Empty input, input with no digits, or more digits than a long can hold all give
                // 0.
                get
                {
                    if (string.IsNullOrWhiteSpace(NroDocReceptor)) return 0;
                    var digitsOnly = new string((NroDocReceptor ?? "").Where(char.IsDigit).ToArray());
                    return long.TryParse(digitsOnly, out var lng) ? lng : 0;
                }
            }

            /// <summary>
            /// Matching is exact after trimming and upper-casing, so " dni" maps to 96. Both "C.I."
            /// and "CI" map to 87, both final-consumer spellings map to 99, and any other text
            /// gives 0.
            /// </summary>
            private static int MapTipoDocToCodigo(string? doc)
            {
                if (string.IsNullOrWhiteSpace(doc)) return 0;
                var v = doc!.Trim().ToUpperInvariant();
                return v switch
                {
                    "CUIT" => 80,
                    "CUIL" => 86,
                    "C.I." => 87,
                    "CI" => 87,
                    "LE" => 89,
                    "LC" => 90,
                    "PASAPORTE" => 91,
                    "DNI" => 96,
                    "CONS. FINAL" => 99,
                    "CONSUMIDOR FINAL" => 99,
                    _ => 0
                };
            }

            /// <summary>
            /// Substring checks run before exact ones and the more specific phrases come first,
            /// because a shorter phrase is contained in a longer one. "Monotributista Social"
            /// therefore returns 13 instead of hitting the "MONOTRIB" check for 6. Text that
            /// matches nothing gives 0.
            /// </summary>
            private static int MapCondicionIvaToCodigo(string? descripcion)
            {
                if (string.IsNullOrWhiteSpace(descripcion)) return 0;
                var v = descripcion!.Trim().ToUpperInvariant();
                if (v.Contains("TRABAJADOR INDEPENDIENTE PROMOVIDO")) return 16;
                if (v.Contains("MONOTRIBUTISTA SOCIAL")) return 13;
                if (v.Contains("PEQUEÑO CONTRIBUYENTE EVENTUAL SOCIAL")) return 14;
                // Must stay after the "SOCIAL" variant above, which contains this phrase and maps
                // to 14.
                if (v.Contains("PEQUEÑO CONTRIBUYENTE EVENTUAL")) return 12;
                if (v.Contains("AGENTE DE PERCE")) return 11;
                if (v.Contains("MONOTRIB")) return 6;
                // These conditions must match the whole uppercase text. "IVA Responsable
                // Inscripto" gives 1, but the same words with any extra text give 0.
                if (v == "IVA RESPONSABLE INSCRIPTO") return 1;
                if (v == "IVA RESPONSABLE NO INSCRIPTO") return 2;
                if (v == "IVA NO RESPONSABLE") return 3;
                // Any description containing "EXENTO", whatever its other words, maps to 4.
                if (v.Contains("EXENTO")) return 4;
                if (v == "CONSUMIDOR FINAL") return 5;
                if (v == "SUJETO NO CATEGORIZADO") return 7;
                if (v == "PROVEEDOR DEL EXTERIOR") return 8;
                if (v == "CLIENTE DEL EXTERIOR") return 9;
                // Requires both "LIBERADO" and "19.640" anywhere in the text, so either one alone
                // does not give 10.
                if (v.Contains("LIBERADO") && v.Contains("19.640")) return 10;
                if (v == "IVA NO ALCANZADO") return 15;
                return 0;
            }
        }
    }
}
