/*
 * Declares the receipt type and ticket format enums and the QuestPDF steps that draw a receipt's
 * fiscal block: date and numbering lines, the totals table, the included-VAT lines and the
 * per-rate VAT breakdown. EstadoFiscal's methods read everything from the shared page context,
 * reached as pagina.contexto, and IvaDiscriminadoContexto reaches the same context through its
 * estadoFiscal field. That context supplies format, font spec, currency, exchange rate and already
 * converted amounts. Amounts are formatted through PdfHelper.monedas with the currency suffix.
 * Column and table callbacks are kept in fields and created on first use, so later calls reuse the
 * same delegates.
 */
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Helpers;
using sistemaStock.Services;
using System;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        /// <summary>
        /// Members have explicit, non-contiguous values, so any conversion to or from the integer
        /// form depends on them. Renumbering changes what every cast produces.
        /// </summary>
        public enum TipoCbte
        {
            A = 1,
            NotaDebitoA = 2,
            NotaCreditoA = 3,
            B = 6,
            NotaDebitoB = 7,
            NotaCreditoB = 8,
            C = 11,
            NotaDebitoC = 12,
            NotaCreditoC = 13
        }

        // --- Formatos de ticket
        public enum TicketFormato
        {
            /// <summary>
            /// In this code A4 removes spacing between metadata lines, T80 gets the largest total
            /// font, and T58 gets the widest value column in the included-VAT table.
            /// </summary>
            T58,
            T80,
            A4
        }
        private sealed partial class EstadoFiscal
        {
            /// <summary>
            /// Spacing is 0 on A4 and 1.5 otherwise. The document line is "P.V. " plus the point of
            /// sale padded to four digits (3 → "0003"). "  ·  label: value" is appended only when a
            /// comprobante number is present.
            /// </summary>
            internal void ComponerMetadatos(ColumnDescriptor meta)
            {
                meta.Spacing((pagina.contexto.formato == TicketFormato.A4) ? 0f : 1.5f);
                meta.Item().Text($"FECHA  {pagina.contexto.fechaEmi:dd/MM/yyyy HH:mm}").FontSize(pagina.contexto.spec.FontPt - 1f);
                string lineaComprobante = $"P.V. {pagina.contexto.puntoVentaFactura:D4}";
                if (!string.IsNullOrEmpty(pagina.contexto.numeroComprobanteValor))
                {
                    lineaComprobante = lineaComprobante + "  ·  " + pagina.contexto.numeroComprobanteLabel + ": " + pagina.contexto.numeroComprobanteValor;
                }

                meta.Item().Text(lineaComprobante).SemiBold();
                meta.Item().Text("N° INTERNO  " + numeroInterno).FontSize(pagina.contexto.spec.FontPt - 1f);
                if (PdfHelper.DebeMostrarVendedor(pagina.contexto.cfg))
                {
                    // A null cfg counts as not a presupuesto. Notas fiscales and presupuestos read
                    // "Hecha por"; everything else reads "Vendido por".
                    string etiquetaVendedor = ((pagina.contexto.esNotaFiscal || (pagina.contexto.cfg?.EsPresupuesto ?? false)) ? "Hecha por" : "Vendido por");
                    meta.Item().Text(etiquetaVendedor + ": " + PdfHelper.ObtenerVendedor(pagina.contexto.cfg));
                }
            }

            /// <summary>
            /// Cells are added in label/value pairs that fill the 7:4 columns one row at a time, so
            /// every optional row must add both of its cells.
            /// </summary>
            internal void ComponerTotales(TableDescriptor t)
            {
                t.ColumnsDefinition(delegate (TableColumnsDefinitionDescriptor c)
                {
                    c.RelativeColumn(7f);
                    c.RelativeColumn(4f);
                });
                t.Cell().AlignLeft().Text("Subtotal");
                t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(pagina.contexto.subtotalConv, pagina.contexto.moneda, sufijo: true));
                if (pagina.contexto.descuentosConv > 0m)
                {
                    t.Cell().AlignLeft().Text("Descuentos:");
                    t.Cell().AlignRight().Text("-" + PdfHelper.monedas.Formato(pagina.contexto.descuentosConv, pagina.contexto.moneda, sufijo: true));
                }

                if (pagina.contexto.recargoConv > 0m)
                {
                    t.Cell().AlignLeft().Text("Recargos:");
                    t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(pagina.contexto.recargoConv, pagina.contexto.moneda, sufijo: true));
                }

                // With a saldo a favor, the gross total and the applied saldo appear before the
                // final row, which then reads "A PAGAR" instead of "TOTAL".
                if (saldoFavorFiscalConv > 0m)
                {
                    t.Cell().AlignLeft().Text("Total de la operación:");
                    t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(pagina.contexto.totalConv, pagina.contexto.moneda, sufijo: true));
                    t.Cell().AlignLeft().Text("Saldo a favor aplicado:");
                    t.Cell().AlignRight().Text("-" + PdfHelper.monedas.Formato(saldoFavorFiscalConv, pagina.contexto.moneda, sufijo: true));
                }

                // The final row always shows netoFinalFiscalConv. Its font is FontPt+4 on T80 and
                // FontPt+3 otherwise; at 8 pt that gives 12 on T80 and 11 elsewhere.
                t.Cell().AlignLeft().PaddingTop(PdfHelper.Mm(1.0)).Text((saldoFavorFiscalConv > 0m) ? "A PAGAR" : "TOTAL")
                    .Bold().FontSize((pagina.contexto.formato == TicketFormato.T80) ? (pagina.contexto.spec.FontPt + 4f) : (pagina.contexto.spec.FontPt + 3f));
                t.Cell().AlignRight().PaddingTop(PdfHelper.Mm(1.0)).Text(PdfHelper.monedas.Formato(netoFinalFiscalConv, pagina.contexto.moneda, sufijo: true))
                    .Bold().FontSize((pagina.contexto.formato == TicketFormato.T80) ? (pagina.contexto.spec.FontPt + 4f) : (pagina.contexto.spec.FontPt + 3f));
            }

            internal void ComponerIvaIncluido(ColumnDescriptor c)
            {
                // T58 gets a 7:4 split and every other format 7:3, giving the value column a
                // larger share on T58.
                var (descripcionColumn, valorColumn) = pagina.contexto.formato switch
                {
                    TicketFormato.T58 => (7f, 4f),
                    TicketFormato.T80 => (7f, 3f),
                    _ => (7f, 3f),
                };
                c.Item().Table(delegate (TableDescriptor t)
                {
                    t.ColumnsDefinition(delegate (TableColumnsDefinitionDescriptor cd)
                    {
                        cd.RelativeColumn(descripcionColumn);
                        cd.RelativeColumn(valorColumn);
                    });
                    t.Cell().AlignLeft().Text((saldoFavorFiscalConv > 0m) ? "IVA incluido en la operación:" : "IVA incluido:").FontSize(pagina.contexto.spec.FontPt - 1f);
                    t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(pagina.contexto.ivaConv, pagina.contexto.moneda, sufijo: true));
                    t.Cell().AlignLeft().Text("Otros impuestos nacionales indirectos:").FontSize(pagina.contexto.spec.FontPt - 1f);
                    // The other indirect national taxes line always prints zero.
                    t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(0m, pagina.contexto.moneda, sufijo: true));
                });
            }
        }
        /// <summary>
        /// Holds the relative widths of the breakdown's three columns and caches delegates built
        /// from its own methods, so QuestPDF callbacks reach this state.
        /// </summary>
        private sealed class IvaDiscriminadoContexto
        {
            public float aliCol;

            public float baseCol;

            public float ivaCol;

            public EstadoFiscal estadoFiscal;

            /// <summary>
            /// definirColumnas and componerTabla start null. They are filled on first use with
            /// DefinirColumnasIva and ComponerTablaIva and then reused.
            /// </summary>
            public Action<TableColumnsDefinitionDescriptor> definirColumnas;

            public Action<TableDescriptor> componerTabla;

            public IvaDiscriminadoContexto()
            {
            }

            internal void ComponerIvaDiscriminado(ColumnDescriptor c)
            {
                c.Spacing(1f);
                c.Item().AlignLeft().Text("IVA discriminado:").Light().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                c.Item().Table(componerTabla ?? (componerTabla = ComponerTablaIva));
            }

            /// <summary>
            /// The table has three columns: rate, base and VAT. Summary rows span the first two
            /// columns, so their amount lands in the VAT column. Each rate uses its precomputed
            /// entry in conversionPorAlicuota when one exists. Otherwise the raw base and VAT are
            /// converted with the page's currency and exchange rate.
            /// </summary>
            internal void ComponerTablaIva(TableDescriptor t)
            {
                t.ColumnsDefinition(definirColumnas ?? (definirColumnas = DefinirColumnasIva));
                // The header delegate is assigned from ComponerEncabezadoAlicuotas the first time and
                // then reused from encabezadoAlicuotas.
                t.Header(estadoFiscal.pagina.contexto.encabezadoAlicuotas ?? (estadoFiscal.pagina.contexto.encabezadoAlicuotas = estadoFiscal.pagina.contexto.ComponerEncabezadoAlicuotas));
                t.Cell().ColumnSpan(2u).Text("Importe Neto Gravado").SemiBold().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(estadoFiscal.pagina.contexto.importeNetoGravadoConvertido, estadoFiscal.pagina.contexto.moneda, sufijo: true))
                    .SemiBold().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                foreach (IvaCalculationHelper.AlicuotaResumen item in estadoFiscal.pagina.contexto.resumenAlicuotas)
                {
                    bool esTasaCero = item.Alicuota <= 0m;
                    decimal baseConvertida;
                    ConversionAlicuota conversion;
                    if (estadoFiscal.pagina.contexto.conversionPorAlicuota.TryGetValue(item.Alicuota, out conversion))
                    {
                        baseConvertida = conversion.Base;
                    }
                    else
                    {
                        baseConvertida = CurrencyHelper.ConvertAmount(item.BaseNeta, estadoFiscal.pagina.contexto.moneda, estadoFiscal.pagina.contexto.tasa);
                    }

                    // When the lookup fails, conversion stays null, so the VAT falls back to converting
                    // item.Iva. This keeps the base and the VAT from the same source when an entry
                    // exists.
                    decimal ivaConvertido = conversion?.Iva ?? CurrencyHelper.ConvertAmount(item.Iva, estadoFiscal.pagina.contexto.moneda, estadoFiscal.pagina.contexto.tasa);
                    // A zero or negative rate with no base is left out, so an unused 0% bracket
                    // adds no row. A zero rate that has a base still prints.
                    if (esTasaCero && baseConvertida == 0m)
                    {
                        continue;
                    }

                    // "0.##" drops trailing zeros, so 21.00 prints as "IVA 21%" and 10.50 as "IVA
                    // 10.5%", using the current culture's decimal separator.
                    string etiquetaAlicuota = (esTasaCero ? "IVA 0%" : $"IVA {item.Alicuota:0.##}%");
                    t.Cell().Text(etiquetaAlicuota).FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                    t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(baseConvertida, estadoFiscal.pagina.contexto.moneda, sufijo: true))
                        .FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                    t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(ivaConvertido, estadoFiscal.pagina.contexto.moneda, sufijo: true))
                        .FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                }

                // These totals are read from the context, not summed from the rows printed above.
                t.Cell().ColumnSpan(2u).Text("IVA total").SemiBold().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(estadoFiscal.pagina.contexto.ivaTotalConvertido, estadoFiscal.pagina.contexto.moneda, sufijo: true))
                    .SemiBold()
                    .FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                // Otros tributos is fixed at zero.
                t.Cell().ColumnSpan(2u).Text("Importe Otros Tributos").SemiBold().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(0m, estadoFiscal.pagina.contexto.moneda, sufijo: true))
                    .SemiBold().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                t.Cell().ColumnSpan(2u).Text("Importe total").SemiBold().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
                t.Cell().AlignRight().Text(PdfHelper.monedas.Formato(estadoFiscal.pagina.contexto.totalConIvaConvertido, estadoFiscal.pagina.contexto.moneda, sufijo: true))
                    .SemiBold().FontSize(estadoFiscal.pagina.contexto.spec.FontPt - 1f);
            }

            /// <summary>
            /// Widths are relative: 2, 3 and 3 give the rate column a quarter of the table width.
            /// </summary>
            internal void DefinirColumnasIva(TableColumnsDefinitionDescriptor cd)
            {
                cd.RelativeColumn(aliCol);
                cd.RelativeColumn(baseCol);
                cd.RelativeColumn(ivaCol);
            }
        }

        /// <summary>
        /// Static slots shared across the whole process. Each one is null until something assigns a
        /// delegate to it.
        /// </summary>
        private static class DelegadosCache
        {
            public static Func<IContainer, IContainer> estiloCelda;

            public static Func<IContainer, IContainer> estiloEncabezado;

            public static Func<char, bool> filtroCaracter;
        }

        /// <summary>
        /// LayoutKind.Auto lets the runtime order the fields freely, so this struct has no fixed
        /// memory layout.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct FirmasContexto
        {
            public RowDescriptor firmas;
        }
    }
}
