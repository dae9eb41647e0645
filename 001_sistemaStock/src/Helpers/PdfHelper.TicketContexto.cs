/*
 * Holds the shared state for rendering one ticket PDF and turns it into one QuestPDF page per
 * printed copy. TicketContexto carries every value a page needs, from issuer and document data to
 * converted totals and layout callbacks. ComponerDocumento creates one PaginaCopia per copy; each
 * points back to the same context and differs only in its label. ConfigurarPagina sizes the page
 * by ticket format, sets the default text style and fills the content column.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;
using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        /// <summary>
        /// Rounds to two decimals and drops the decimals when the result is whole, so 21.00 prints
        /// "21%" and 10.5 prints "10.5%".
        /// </summary>
        private static string FormatearAlicuota(decimal alicuota)
        {
            decimal v = Math.Round(alicuota, 2);
            string num = v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.##");
            return $"{num}%";
        }

        /// <summary>
        /// Pairs an IVA rate with its converted net base and IVA amount.
        /// </summary>
        private sealed record ConversionAlicuota(decimal Alicuota, decimal Base, decimal Iva);

        private sealed class TicketContexto
        {
            /// <summary>
            /// Keyed by rate; ConvertirAlicuota reads the converted amounts from here.
            /// </summary>
            public Dictionary<decimal, ConversionAlicuota> conversionPorAlicuota;
            public TicketFormato formato;
            public Spec spec;
            public float pageHeightMm;
            public byte[] businessLogo;
            public AfipNotaTipo tipoNota;
            public string letra;
            public TipoCbte tipoCbte;
            public string razonEmisor;
            public string domicilioEmisor;
            public string condicionEmisor;
            public string cuitEmisor;
            public string ingresosBrutosEmisor;
            public DateTime? inicioActEmisor;
            public NotaFiscalLineas notaLineas;
            public IConfirmarVentaData cfg;
            public DateTime fechaEmi;
            public int puntoVentaFactura;
            public string numeroComprobanteValor;
            public string numeroComprobanteLabel;
            public bool esNotaFiscal;
            public bool requiereIdentificacion;
            public IConfirmarVentaData datosVenta;
            public List<VentaItem> itemsParaMostrar;
            public string moneda;
            public decimal tasa;
            public bool itemsEnMonedaDestino;
            public bool esMonedaExtranjera;
            public decimal totalConv;
            public decimal subtotalConv;
            public decimal descuentosConv;
            public decimal recargoConv;
            public bool mostrarIvaEscalonado;
            public decimal importeNetoGravadoConvertido;
            public List<IvaCalculationHelper.AlicuotaResumen> resumenAlicuotas;
            public decimal ivaTotalConvertido;
            public decimal totalConIvaConvertido;
            public decimal ivaConv;
            public bool esUsd;
            public bool mostrarLeyendaCreditoFiscal;
            public byte[] arcaLogo;
            public AfipFacturaResponse afip;
            public string provinciaEmisor;
            public decimal total;
            public List<VentaItem> itemsList;
            public int copias;
            public Func<TextStyle, TextStyle> estiloPorDefecto;
            public Action<ColumnDescriptor> columnaA;
            public Action<ColumnDescriptor> columnaB;
            public Action<TableCellDescriptor> encabezadoAlicuotas;
            public Action<ColumnDescriptor> columnaC;
            public Func<IContainer, IContainer> estiloCelda;

            internal IvaHelper.IvaBreakdown ConvertirAlicuota(IvaCalculationHelper.AlicuotaResumen resumen)
            {
                // A rate with no entry yields a zero base and zero IVA, but the returned breakdown
                // still carries the summary's rate.
                conversionPorAlicuota.TryGetValue(resumen.Alicuota, out ConversionAlicuota conversion);
                decimal baseNeta = conversion?.Base ?? 0m;
                decimal iva = conversion?.Iva ?? 0m;
                return new IvaHelper.IvaBreakdown(resumen.Alicuota, baseNeta, iva);
            }

            internal void ComponerDocumento(IDocumentContainer documento)
            {
                // A copy count of zero or less adds no pages. Index 0 is labelled ORIGINAL, index
                // 1 DUPLICADO, and every index from 2 up TRIPLICADO.
                for (int i = 0; i < copias; i++)
                {
                    // Each copy gets its own PaginaCopia so its label stays with that page, while
                    // all copies share this context.
                    var pagina = new PaginaCopia();
                    pagina.contexto = this;
                    pagina.etiqueta = i switch
                    {
                        0 => "ORIGINAL",
                        1 => "DUPLICADO",
                        _ => "TRIPLICADO"
                    };
                    documento.Page(pagina.ConfigurarPagina);
                }
            }

            internal void ComponerEncabezadoAlicuotas(TableCellDescriptor header)
            {
                // Header cells are one point smaller than the body font. The two amount columns
                // are right-aligned to line up with their values.
                header.Cell().Text("Alicuota").SemiBold().FontSize(spec.FontPt - 1f);
                header.Cell().AlignRight().Text("Base neta").SemiBold().FontSize(spec.FontPt - 1f);
                header.Cell().AlignRight().Text("IVA").SemiBold().FontSize(spec.FontPt - 1f);
            }
        }

        private sealed partial class PaginaCopia
        {
            public string etiqueta;
            public TicketContexto contexto;
            public Action<ColumnDescriptor> contenido;

            internal void ConfigurarPagina(PageDescriptor p)
            {
                // A4 uses a fixed page of pageHeightMm. Every other format uses a continuous page
                // whose height grows with the content. Both take their width from spec.
                if (contexto.formato == TicketFormato.A4)
                {
                    p.Size(new PageSize(Mm(contexto.spec.WidthMm), Mm(contexto.pageHeightMm), Unit.Point));
                }
                else
                {
                    p.ContinuousSize(Mm(contexto.spec.WidthMm), Unit.Point);
                }
                p.Margin(2f, Unit.Point);

                // Copied into a local so the lambda below captures the context rather than the
                // page.
                var ctx = contexto;
                // ??= stores the style on the shared context the first time. Later copies reuse
                // it, and a style already set on the context is used as is.
                p.DefaultTextStyle(ctx.estiloPorDefecto ??= t =>
                    t.FontFamily(GetTicketFontFamily(ctx.formato)).FontSize(ctx.spec.FontPt));

                // Falls back to ComponerContenido unless content was assigned to this page
                // beforehand.
                p.Content().Column(contenido ??= ComponerContenido);
            }
        }
    }
}
