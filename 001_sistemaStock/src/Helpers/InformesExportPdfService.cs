/*
 * Renders the stock and sales reports to PDF with QuestPDF. Each Generar method builds one page
 * template with a header, a content column and a footer, and writes it to the given path through
 * GeneratePdf. The content column is filled in a fixed order: filters, KPI cards, notices and then
 * tables. Every table goes through EncabezadoCelda, Celda and CeldaTotal, so all tables share one
 * look. Colors, page size, header, footer and money formats come from ReportPdfDesign, while
 * counts and quantities use a fixed es-AR culture. Null input lists become empty ones, and empty
 * sections print a message instead of a table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Keeps no mutable state. Every report method builds its own document from its arguments, and
    /// the private helpers only add elements to the descriptors they receive.
    /// </summary>
    internal static class InformesExportPdfService
    {
        /// <summary>
        /// Fixed Argentine Spanish culture for counts, quantities and ids, so the output does not
        /// depend on the thread culture; with it 1234.5 prints as 1.234,5. Money goes through
        /// ReportPdfDesign.FormatMoney instead, except in the profit report, which may bring its
        /// own culture.
        /// </summary>
        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-AR");

        /// <summary>
        /// Default body text size, set on every page by ConfigurarPagina and reused for filter
        /// values, so both change together.
        /// </summary>
        private const float FuenteBase = 8.5f;

        private const float Separacion = 7f;

        #region Bajo stock

        /// <summary>
        /// Lists products whose stock is below their minimum. When variantes is true, two extra
        /// columns with the caller's attribute labels are inserted between brand and category, and
        /// the page size is requested for 9 columns instead of 7. Filters and KPI cards are drawn
        /// even when the list is empty; in that case a message replaces the table.
        /// </summary>
        internal static void GenerarBajoStockPdf(
            string path,
            IReadOnlyList<LowStockItem> items,
            bool variantes,
            string etiquetaAtributo1,
            string etiquetaAtributo2,
            IReadOnlyList<InformePdfFiltro> filtros,
            IReadOnlyList<InformePdfKpi> kpis,
            DateTime generado,
            bool vertical = false)
        {
            // A null list is treated as empty, so the report still renders, with the no-data
            // message.
            var lista = items ?? Array.Empty<LowStockItem>();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The number passed equals the table's column count: 9 with the two variant
                    // columns and 7 without, together with the chosen orientation.
                    ConfigurarPagina(page, ReportPdfDesign.ReportPageSize(variantes ? 9 : 7, vertical));

                    page.Header().Element(x => ReportPdfDesign.Header(x, "Informes", "Bajo stock", generado,
                        "Productos con stock por debajo del mínimo"));

                    page.Content().PaddingTop(13).Column(column =>
                    {
                        BloqueFiltros(column, filtros);
                        BloqueKpis(column, kpis);

                        // Returning here only leaves the content lambda. The footer is set outside
                        // it, so an empty report still gets its footer.
                        if (lista.Count == 0)
                        {
                            SinDatos(column, "No hay productos por debajo del mínimo para el umbral consultado.");
                            return;
                        }

                        // Widths are relative. Without variants they add up to 8.7, so the article
                        // column takes 2.5 / 8.7, about 29 % of the usable width. The two variant
                        // columns raise the sum to 10.6 and shrink the others in proportion.
                        column.Item().PaddingTop(16).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1.15f);
                                columns.RelativeColumn(2.5f);
                                columns.RelativeColumn(1.2f);

                                // The variant columns must be added at the same position here, in
                                // the header and in each row. QuestPDF fills cells left to right,
                                // so a mismatch would shift every later cell into the wrong
                                // column.
                                if (variantes)
                                {
                                    columns.RelativeColumn(0.95f);
                                    columns.RelativeColumn(0.95f);
                                }

                                columns.RelativeColumn(1.35f);
                                columns.RelativeColumn(0.85f);
                                columns.RelativeColumn(0.85f);
                                columns.RelativeColumn(0.8f);
                            });

                            table.Header(header =>
                            {
                                EncabezadoCelda(header, "Código");
                                EncabezadoCelda(header, "Artículo");
                                EncabezadoCelda(header, "Marca");

                                if (variantes)
                                {
                                    EncabezadoCelda(header, etiquetaAtributo1);
                                    EncabezadoCelda(header, etiquetaAtributo2);
                                }

                                EncabezadoCelda(header, "Categoría");
                                EncabezadoCelda(header, "Cant. actual", derecha: true);
                                EncabezadoCelda(header, "Mínimo", derecha: true);
                                EncabezadoCelda(header, "Origen", derecha: true);
                            });

                            // Each iteration emits exactly one cell per defined column, 7 or 9.
                            // The row index i is passed on so ReportPdfDesign.TableCell can style
                            // each row by its position.
                            for (var i = 0; i < lista.Count; i++)
                            {
                                var item = lista[i];

                                Celda(table, item.CodigoBarra, i);
                                Celda(table, item.Articulo, i, fuerte: true);
                                Celda(table, item.Marca, i);

                                if (variantes)
                                {
                                    // Missing attribute values print as blank cells rather than
                                    // null text.
                                    Celda(table, item.Atributo1Valor ?? string.Empty, i);
                                    Celda(table, item.Atributo2Valor ?? string.Empty, i);
                                }

                                Celda(table, item.Categoria, i);
                                // Quantities get a kg suffix only for products sold by weight. The
                                // minimum uses the same unit, so the two columns compare directly.
                                Celda(table, ConUnidad(item.CantidadTotal, item.VentaPorPeso), i, derecha: true, fuerte: true);
                                Celda(table, ConUnidad(item.UmbralAplicado, item.VentaPorPeso), i, derecha: true);
                                Celda(table, item.UmbralOrigenDisplay, i, derecha: true);
                            }
                        });
                    });

                    page.Footer().Element(x => ReportPdfDesign.Footer(x, "Bajo stock"));
                });
            }).GeneratePdf(path);
        }

        #endregion

        #region Stock valorizado

        /// <summary>
        /// Values the inventory at cost and at sale price, on a portrait page by default. The
        /// summary decides which warnings appear: a partial notice when some contributions could
        /// not be represented, and masked margin cards when margins are not calculable. The
        /// below-cost and excluded tables appear only when they have rows.
        /// </summary>
        internal static void GenerarInformeStockPdf(
            string path,
            StockReportSummary summary,
            IReadOnlyList<InformePdfFiltro> filtros,
            IReadOnlyList<InformePdfKpi> kpis,
            DateTime generado,
            bool vertical = true)
        {
            // A null summary falls back to a freshly constructed one, whose contents then drive
            // the sections like any other summary.
            var datos = summary ?? new StockReportSummary();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurarPagina(page, ReportPdfDesign.ReportPageSize(5, vertical));

                    page.Header().Element(x => ReportPdfDesign.Header(x, "Informes", "Stock valorizado", generado,
                        "Valorización del inventario a costo y a precio de venta"));

                    page.Content().PaddingTop(13).Column(column =>
                    {
                        BloqueFiltros(column, filtros);

                        // The partial notice is placed before the KPI cards, so the reader learns
                        // that the totals are subtotals before reading them.
                        if (datos.EsParcial)
                        {
                            AvisoParcial(column, datos);
                        }

                        // When margins cannot be calculated, cards labelled with margin or profit
                        // get a No calculable value before they are drawn.
                        BloqueKpis(column, AvisarMargenes(kpis, datos.MargenesCalculables));
                        // Each grouping table adds its own TOTAL row from the listed groups, so
                        // every total equals the sum of that table's rows.
                        TablaGrupos(column, "Por categoría", "Categoría", datos.PorCategoria);
                        TablaGrupos(column, "Por marca", "Marca", datos.PorMarca);
                        TablaBajoCosto(column, datos.ProductosBajoCosto);
                        TablaExcluidos(column, datos.ValoresExcluidos);
                    });

                    page.Footer().Element(x => ReportPdfDesign.Footer(x, "Stock valorizado"));
                });
            }).GeneratePdf(path);
        }

        #endregion

        #region Rotación

        /// <summary>
        /// Lists slow-moving products and the capital they tie up. An optional warning is shown
        /// after the KPI cards. A note about units appears only when the list mixes products sold
        /// by weight with products sold by unit.
        /// </summary>
        internal static void GenerarRotacionPdf(
            string path,
            IReadOnlyList<InformeRotacionPdfFila> filas,
            IReadOnlyList<InformePdfFiltro> filtros,
            IReadOnlyList<InformePdfKpi> kpis,
            string aviso,
            DateTime generado,
            bool vertical = false)
        {
            var lista = filas ?? Array.Empty<InformeRotacionPdfFila>();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurarPagina(page, ReportPdfDesign.ReportPageSize(8, vertical));

                    page.Header().Element(x => ReportPdfDesign.Header(x, "Informes", "Rotación", generado,
                        "Productos de baja rotación y capital inmovilizado"));

                    page.Content().PaddingTop(13).Column(column =>
                    {
                        BloqueFiltros(column, filtros);
                        BloqueKpis(column, kpis);

                        if (!string.IsNullOrWhiteSpace(aviso))
                        {
                            Aviso(column, aviso);
                        }

                        // Example: one product sold by kg and one sold by unit make both Any calls
                        // true and add the note; a list of unit products only skips it.
                        if (lista.Any(f => f.VentaPorPeso) && lista.Any(f => !f.VentaPorPeso))
                        {
                            column.Item().PaddingTop(7)
                                .Text("Los kg y las unidades se muestran por producto; no se suman entre sí.")
                                .FontSize(7.5f)
                                .FontColor(ReportPdfDesign.Muted);
                        }

                        // The title and its row count are written before the empty check, so an
                        // empty list shows a title with 0 followed by the no-data message.
                        TituloSeccion(column, "Productos lentos", lista.Count);

                        if (lista.Count == 0)
                        {
                            SinDatos(column, "No hay productos con baja rotación en el período consultado.");
                            return;
                        }

                        column.Item().PaddingTop(8).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // Eight columns, matching the 8 passed to ReportPageSize. The
                                // widths add up to 11.1, so the product column gets 3 / 11.1,
                                // about 27 % of the width.
                                columns.RelativeColumn(3f);
                                columns.RelativeColumn(0.85f);
                                columns.RelativeColumn(0.85f);
                                columns.RelativeColumn(1.1f);
                                columns.RelativeColumn(1f);
                                columns.RelativeColumn(1.35f);
                                columns.RelativeColumn(1.35f);
                                columns.RelativeColumn(1.6f);
                            });

                            table.Header(header =>
                            {
                                EncabezadoCelda(header, "Producto");
                                EncabezadoCelda(header, "Stock", derecha: true);
                                EncabezadoCelda(header, "Vendidos", derecha: true);
                                EncabezadoCelda(header, "Última venta", derecha: true);
                                EncabezadoCelda(header, "Días sin vender", derecha: true);
                                EncabezadoCelda(header, "Inmov. a venta", derecha: true);
                                EncabezadoCelda(header, "Margen inmov.", derecha: true);
                                EncabezadoCelda(header, "Sugerencia");
                            });

                            for (var i = 0; i < lista.Count; i++)
                            {
                                var fila = lista[i];

                                Celda(table, fila.Producto, i, fuerte: true);
                                Celda(table, ConUnidad(fila.Stock, fila.VentaPorPeso), i, derecha: true);
                                Celda(table, ConUnidad(fila.Vendidos, fila.VentaPorPeso), i, derecha: true);
                                Celda(table, fila.UltimaVenta, i, derecha: true);
                                // A product with no recorded sale has no day count and shows
                                // Nunca. Otherwise the days print with es-AR grouping, so 1200
                                // becomes 1.200.
                                Celda(table, fila.DiasSinVender.HasValue
                                    ? fila.DiasSinVender.Value.ToString("N0", Cultura)
                                    : "Nunca", i, derecha: true);
                                Celda(table, FormatearMoneda(fila.InmovilizadoVenta), i, derecha: true);
                                // A negative tied-up margin is drawn in the danger color. Other
                                // values keep the default ink because color stays null.
                                Celda(table, FormatearMoneda(fila.MargenInmovilizado), i, derecha: true,
                                    color: fila.MargenInmovilizado < 0 ? ReportPdfDesign.Danger : null);
                                Celda(table, fila.Sugerencia, i);
                            }
                        });
                    });

                    page.Footer().Element(x => ReportPdfDesign.Footer(x, "Rotación"));
                });
            }).GeneratePdf(path);
        }

        #endregion

        #region Ventas

        /// <summary>
        /// Builds the sales report from a prepared data object, and each optional section follows
        /// its own rule. The KPI cards and the seller and client tables need TieneAnalitica. The
        /// stock-without-sales and profit tables are left out when their lists are null. Top
        /// products, payment methods and notes always appear, with a message when empty. The token
        /// is checked before layout and on every table row, so a cancellation stops the export by
        /// throwing from inside the layout.
        /// </summary>
        internal static void GenerarVentasPdf(string path, InformeVentasPdfDatos datos, CancellationToken token = default, bool vertical = true)
        {
            if (datos == null)
            {
                throw new ArgumentNullException(nameof(datos));
            }

            // Null lists become empty ones, because the table helpers read Count directly and are
            // called without null checks.
            var kpis = datos.Kpis ?? Array.Empty<InformePdfKpi>();
            var vendedores = datos.Vendedores ?? Array.Empty<InformeVentasPdfFilaNombre>();
            var clientes = datos.Clientes ?? Array.Empty<InformeVentasPdfFilaNombre>();
            var masVendidos = datos.MasVendidos ?? Array.Empty<InformeVentasPdfFilaProducto>();
            // Whether the profit list is null is read before the fallback below. A null list hides
            // the section, while an empty one still shows it with its no-data message.
            var incluirGanancias = datos.Ganancias != null;
            var ganancias = datos.Ganancias ?? Array.Empty<InformeVentasPdfFilaGanancia>();
            var metodosPago = datos.MetodosPago ?? Array.Empty<InformeVentasPdfFilaMetodoPago>();
            // Left without a fallback, since null is what leaves out the stock-without-sales
            // section; an empty list shows the section with a message.
            var sinVentas = datos.SinVentas;
            var notas = datos.Notas ?? Array.Empty<InformeVentasPdfFilaNota>();

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurarPagina(page, ReportPdfDesign.ReportPageSize(7, vertical));

                    // Both period bounds in the subtitle are written with a fixed day/month/year
                    // pattern.
                    page.Header().Element(x => ReportPdfDesign.Header(x, "Informes", "Ventas", datos.Generado,
                        $"Período {datos.Desde:dd/MM/yyyy} – {datos.Hasta:dd/MM/yyyy} · ranking, pagos y notas"));

                    page.Content().PaddingTop(13).Column(column =>
                    {
                        // Checked first, so a cancellation requested before layout stops before
                        // any section is built.
                        token.ThrowIfCancellationRequested();
                        BloqueFiltros(column, datos.Filtros);

                        // El resumen solo cuando el período tiene ventas: un informe vacío
                        // abre con la sección que lo explica, no con tarjetas en $ 0,00.
                        if (datos.TieneAnalitica)
                        {
                            BloqueKpis(column, kpis);
                            TablaNombres(column, "Ventas por vendedor", "Vendedor", vendedores, token, "Sin ventas atribuidas a vendedores en el período.");
                            TablaNombres(column, "Top clientes", "Cliente", clientes, token, "Sin ventas asociadas a clientes en el período.");
                        }

                        if (sinVentas != null)
                        {
                            TablaSinVentas(column, sinVentas, token);
                        }
                        TablaMasVendidos(column, masVendidos, token);
                        if (incluirGanancias)
                        {
                            TablaGanancias(column, ganancias, token);
                        }
                        TablaMetodosPago(column, metodosPago, token);
                        TablaNotas(column, notas, token);
                    });

                    page.Footer().Element(x => ReportPdfDesign.Footer(x, "Ventas"));
                });
            }).GeneratePdf(path);
        }

        #endregion

        #region Ganancias

        /// <summary>
        /// Builds the profit report. It draws KPI cards three per row, an optional highlighted
        /// sentence and warning, a table per period with an optional total row, one ranking per
        /// entry in Rankings, and a closing note. Money here goes through ToCurrencyClean with the
        /// report's culture, not through ReportPdfDesign.FormatMoney as in the other reports.
        /// </summary>
        internal static void GenerarGananciasPdf(string path, InformeGananciasPdfDatos datos, bool vertical = false)
        {
            if (datos == null)
            {
                throw new ArgumentNullException(nameof(datos));
            }

            var filas = datos.Filas ?? Array.Empty<InformeGananciasPdfFila>();
            var rankings = datos.Rankings ?? Array.Empty<InformeGananciasPdfRanking>();
            // The report culture falls back to es-AR. FmtMoneda captures it and is also handed to
            // each ranking table, so all amounts in this report share one format.
            var cultura = datos.Cultura ?? Cultura;
            string FmtMoneda(decimal valor) => valor.ToCurrencyClean(cultura);

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurarPagina(page, ReportPdfDesign.ReportPageSize(6, vertical));

                    page.Header().Element(x => ReportPdfDesign.Header(x, "Informes", "Ganancias", datos.Generado,
                        $"Período {datos.Desde:dd/MM/yyyy} – {datos.Hasta:dd/MM/yyyy} · lo que vendiste, lo que te costó y lo que ganaste"));

                    page.Content().PaddingTop(13).Column(column =>
                    {
                        BloqueFiltros(column, datos.Filtros);
                        // Three cards per row instead of four; a null Kpis list is handled inside
                        // BloqueKpis.
                        BloqueKpis(column, datos.Kpis, porFila: 3);

                        if (!string.IsNullOrWhiteSpace(datos.Frase))
                        {
                            Destacado(column, datos.Frase);
                        }

                        if (!string.IsNullOrWhiteSpace(datos.Aviso))
                        {
                            Aviso(column, datos.Aviso);
                        }

                        TituloSeccion(column, "Ganancia por período", filas.Count);

                        // Unlike the other reports, this branch does not return, so the rankings
                        // and the note are still drawn when there are no period rows.
                        if (filas.Count == 0)
                        {
                            SinDatos(column, "No hay ventas en el período consultado.");
                        }
                        else
                        {
                            column.Item().PaddingTop(8).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // Six columns, matching the 6 passed to ReportPageSize; the
                                    // total row below must fill the same six cells.
                                    columns.RelativeColumn(1.6f);
                                    columns.RelativeColumn(1.3f);
                                    columns.RelativeColumn(1.3f);
                                    columns.RelativeColumn(1.3f);
                                    columns.RelativeColumn(0.9f);
                                    columns.RelativeColumn(1.2f);
                                });

                                table.Header(header =>
                                {
                                    EncabezadoCelda(header, "Período");
                                    EncabezadoCelda(header, "Ventas", derecha: true);
                                    EncabezadoCelda(header, "Costo", derecha: true);
                                    EncabezadoCelda(header, "Ganancia", derecha: true);
                                    EncabezadoCelda(header, "Margen %", derecha: true);
                                    EncabezadoCelda(header, "Sin costo", derecha: true);
                                });

                                for (var i = 0; i < filas.Count; i++)
                                {
                                    var fila = filas[i];

                                    Celda(table, fila.Periodo, i, fuerte: true);
                                    Celda(table, FmtMoneda(fila.Ventas), i, derecha: true);
                                    Celda(table, FmtMoneda(fila.Costo), i, derecha: true);
                                    Celda(table, FmtMoneda(fila.Ganancia), i, derecha: true, fuerte: true,
                                        color: fila.Ganancia < 0 ? ReportPdfDesign.Danger : null);
                                    // The margin arrives as formatted text and is printed as
                                    // given.
                                    Celda(table, fila.Margen, i, derecha: true);
                                    // The uncosted amount is shown only when positive; zero leaves
                                    // the cell blank.
                                    Celda(table, fila.SinCosto > 0 ? FmtMoneda(fila.SinCosto) : string.Empty, i, derecha: true);
                                }

                                // The total row is optional. Its period label is uppercased to
                                // match the other uppercase total labels.
                                if (datos.Total != null)
                                {
                                    CeldaTotal(table, datos.Total.Periodo.ToUpperInvariant(), derecha: false);
                                    CeldaTotal(table, FmtMoneda(datos.Total.Ventas));
                                    CeldaTotal(table, FmtMoneda(datos.Total.Costo));
                                    CeldaTotal(table, FmtMoneda(datos.Total.Ganancia));
                                    CeldaTotal(table, datos.Total.Margen);
                                    CeldaTotal(table, datos.Total.SinCosto > 0 ? FmtMoneda(datos.Total.SinCosto) : string.Empty);
                                }
                            });
                        }

                        foreach (var ranking in rankings)
                        {
                            // Cada tabla de ranking se muestra entera: si no cabe, pasa a la página siguiente.
                            column.Item().ShowEntire().Column(bloque => TablaGananciasRanking(bloque, ranking, FmtMoneda));
                        }

                        // The closing note is printed small and muted after all tables, and only
                        // when it has visible text.
                        if (!string.IsNullOrWhiteSpace(datos.Nota))
                        {
                            column.Item().PaddingTop(10).Text(datos.Nota).FontSize(7.5f).FontColor(ReportPdfDesign.Muted);
                        }
                    });

                    page.Footer().Element(x => ReportPdfDesign.Footer(x, "Ganancias"));
                });
            }).GeneratePdf(path);
        }

        #endregion

        #region Helpers de maquetación

        /// <summary>
        /// Applies the settings every report shares: the requested size, a 12 mm margin on all
        /// sides, a white background and a default Segoe UI text style at FuenteBase in the ink
        /// color. Every later text inherits this style unless it overrides size or color.
        /// </summary>
        private static void ConfigurarPagina(PageDescriptor page, PageSize size)
        {
            page.Size(size);
            page.Margin(12, Unit.Millimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(FuenteBase).FontColor(ReportPdfDesign.Ink));
        }

        /// <summary>
        /// Fila horizontal de filtros aplicados, sobre fondo de panel y con borde izquierdo de acento.
        /// </summary>
        private static void BloqueFiltros(ColumnDescriptor column, IReadOnlyList<InformePdfFiltro> filtros)
        {
            // Only filters with a non-blank value are shown, so unset filters disappear. When none
            // are left, the whole block is skipped, including its top padding.
            var aplicables = (filtros ?? Array.Empty<InformePdfFiltro>())
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Valor))
                .ToList();

            if (aplicables.Count == 0)
            {
                return;
            }

            column.Item()
                .PaddingTop(13)
                .Background(ReportPdfDesign.Surface)
                .BorderLeft(3)
                .BorderColor(ReportPdfDesign.Accent)
                .PaddingHorizontal(9)
                .PaddingVertical(6)
                .Text(text =>
                {
                    // The FILTROS label is smaller and letter-spaced, and the spaces at its end
                    // set the gap before the first filter.
                    text.Span("FILTROS   ").FontSize(7).SemiBold().FontColor(ReportPdfDesign.Muted).LetterSpacing(0.4f);

                    // A separator goes before every entry but the first. Three filters print as
                    // Label: value · Label: value · Label: value.
                    for (var i = 0; i < aplicables.Count; i++)
                    {
                        if (i > 0)
                        {
                            text.Span("   ·   ").FontSize(8).FontColor(ReportPdfDesign.Line);
                        }

                        text.Span(aplicables[i].Etiqueta + ": ").FontSize(8).SemiBold().FontColor(ReportPdfDesign.Muted);
                        text.Span(aplicables[i].Valor).FontSize(FuenteBase).FontColor(ReportPdfDesign.Ink);
                    }
                });
        }

        /// <summary>
        /// Lays out KPI cards in rows of porFila equal-width slots, each row taken from a Skip and
        /// Take window. A short last row is padded with empty slots, so its cards keep the width of
        /// those above. Example with 6 cards and porFila 4: the first row holds cards 1 to 4, and
        /// the second holds cards 5 and 6 plus two empty slots.
        /// </summary>
        private static void BloqueKpis(ColumnDescriptor column, IReadOnlyList<InformePdfKpi> kpis, int porFila = 4)
        {
            var lista = (kpis ?? Array.Empty<InformePdfKpi>()).Where(k => k != null).ToList();

            if (lista.Count == 0)
            {
                return;
            }

            for (var i = 0; i < lista.Count; i += porFila)
            {
                var fila = lista.Skip(i).Take(porFila).ToList();

                column.Item().PaddingTop(11).Row(row =>
                {
                    // Every slot but the first gets left padding and every slot but the last gets
                    // right padding. Neighbouring cards end up 14 points apart, and the row edges
                    // stay flush.
                    for (var c = 0; c < porFila; c++)
                    {
                        var celda = row.RelativeItem();

                        if (c > 0)
                        {
                            celda = celda.PaddingLeft(7);
                        }

                        if (c < porFila - 1)
                        {
                            celda = celda.PaddingRight(7);
                        }

                        if (c < fila.Count)
                        {
                            var kpi = fila[c];
                            celda.Element(x => TarjetaKpi(x, kpi));
                            continue;
                        }

                        // An empty text keeps the slot occupied, so RelativeItem still reserves
                        // its share of the width.
                        celda.Text(string.Empty);
                    }
                });
            }
        }

        /// <summary>
        /// Draws one card with an uppercase label, a large value and an optional muted detail line.
        /// The value and the bottom border use the accent color unless the value is one of three
        /// placeholder texts, in which case both switch to muted. The comparison is ordinal, so
        /// those texts must match exactly.
        /// </summary>
        private static void TarjetaKpi(IContainer container, InformePdfKpi kpi)
        {
            var tieneValor = !string.Equals(kpi.Valor, "No disponible", StringComparison.Ordinal)
                             && !string.Equals(kpi.Valor, "No calculable", StringComparison.Ordinal)
                             && !string.Equals(kpi.Valor, "—", StringComparison.Ordinal);

            var acento = tieneValor ? ReportPdfDesign.Accent : ReportPdfDesign.Muted;

            container.Background(ReportPdfDesign.Surface)
                .BorderBottom(2)
                .BorderColor(acento)
                .Padding(9)
                .Column(column =>
                {
                    column.Item().Text(kpi.Etiqueta.ToUpperInvariant()).FontSize(7).SemiBold().FontColor(ReportPdfDesign.Muted).LetterSpacing(0.3f);
                    column.Item().PaddingTop(4).Text(kpi.Valor).FontSize(13).SemiBold().FontColor(acento);

                    if (!string.IsNullOrWhiteSpace(kpi.Detalle))
                    {
                        column.Item().PaddingTop(3).Text(kpi.Detalle).FontSize(7).FontColor(ReportPdfDesign.Muted);
                    }
                });
        }

        /// <summary>
        /// Writes a section title, an optional count in the accent color and a thin rule below.
        /// Passing null leaves the count out, while 0 still prints it.
        /// </summary>
        private static void TituloSeccion(ColumnDescriptor column, string titulo, int? cantidad = null)
        {
            column.Item().PaddingTop(16).Text(text =>
            {
                text.Span(titulo).FontSize(11).SemiBold().FontColor(ReportPdfDesign.Ink);

                if (cantidad.HasValue)
                {
                    text.Span("   " + cantidad.Value.ToString("N0", Cultura))
                        .FontSize(9)
                        .SemiBold()
                        .FontColor(ReportPdfDesign.Accent);
                }
            });

            column.Item().PaddingTop(3).LineHorizontal(1).LineColor(ReportPdfDesign.Line);
        }

        /// <summary>
        /// Muted message used in place of a table when a section has no rows.
        /// </summary>
        private static void SinDatos(ColumnDescriptor column, string mensaje)
        {
            column.Item().PaddingTop(8).Text(mensaje).FontSize(9).FontColor(ReportPdfDesign.Muted);
        }

        /// <summary>
        /// Warning-colored callout with a left bar, used for free-text notices passed in by the
        /// caller.
        /// </summary>
        private static void Aviso(ColumnDescriptor column, string mensaje)
        {
            column.Item().PaddingTop(11)
                .Background(ReportPdfDesign.Surface)
                .BorderLeft(3)
                .BorderColor(ReportPdfDesign.Warning)
                .PaddingHorizontal(9)
                .PaddingVertical(6)
                .Text(mensaje)
                .FontSize(8)
                .FontColor(ReportPdfDesign.Warning);
        }

        /// <summary>
        /// Línea de lectura destacada con borde de acento, debajo de los indicadores.
        /// </summary>
        private static void Destacado(ColumnDescriptor column, string mensaje)
        {
            // Same callout shape as Aviso, but in the accent color and semibold, for the
            // highlighted sentence of the profit report.
            column.Item().PaddingTop(11)
                .Background(ReportPdfDesign.Surface)
                .BorderLeft(3)
                .BorderColor(ReportPdfDesign.Accent)
                .PaddingHorizontal(9)
                .PaddingVertical(6)
                .Text(mensaje)
                .FontSize(8)
                .SemiBold()
                .FontColor(ReportPdfDesign.Accent);
        }

        /// <summary>
        /// Explains that the stock totals are partial. Partial metric keys are turned into readable
        /// names by DescribirMetricaParcial. The margin line appears only when MargenesCalculables
        /// is false, the same condition under which AvisarMargenes masks the cards.
        /// </summary>
        private static void AvisoParcial(ColumnDescriptor column, StockReportSummary datos)
        {
            column.Item()
                .PaddingTop(11)
                .Background(ReportPdfDesign.Surface)
                .BorderLeft(3)
                .BorderColor(ReportPdfDesign.Warning)
                .PaddingHorizontal(9)
                .PaddingVertical(7)
                .Column(bloque =>
                {
                    bloque.Item().Text("Informe parcial").FontSize(10).SemiBold().FontColor(ReportPdfDesign.Warning);
                    bloque.Item().PaddingTop(3).Text("Los totales son subtotales de los aportes que pudieron representarse; los que quedaron afuera se listan al final del informe.").FontSize(8).FontColor(ReportPdfDesign.Ink);

                    if (datos.MetricasParciales.Count > 0)
                    {
                        bloque.Item().PaddingTop(3).Text("Métricas parciales: " + string.Join(", ", datos.MetricasParciales.Select(DescribirMetricaParcial))).FontSize(8).FontColor(ReportPdfDesign.Muted);
                    }

                    if (!datos.MargenesCalculables)
                    {
                        bloque.Item().PaddingTop(3).Text("Ganancia y margen: No calculable; costo y venta no comparten el mismo conjunto de renglones.").FontSize(8).SemiBold().FontColor(ReportPdfDesign.Warning);
                    }
                });
        }

        /// <summary>
        /// Returns a new list without null cards, so the caller's list is never modified. When
        /// margins are calculable, the cards pass through unchanged. Otherwise any card whose label
        /// contains margen or ganancia, ignoring case, is replaced by one with the same label, the
        /// value No calculable and no detail. Example: Margen bruto with 35 % becomes Margen bruto
        /// with No calculable, which TarjetaKpi then draws muted.
        /// </summary>
        private static IReadOnlyList<InformePdfKpi> AvisarMargenes(IReadOnlyList<InformePdfKpi> kpis, bool margenesCalculables)
        {
            var lista = (kpis ?? Array.Empty<InformePdfKpi>()).Where(k => k != null).ToList();

            if (margenesCalculables)
            {
                return lista;
            }

            for (var i = 0; i < lista.Count; i++)
            {
                var etiqueta = lista[i].Etiqueta ?? string.Empty;

                if (etiqueta.Contains("margen", StringComparison.OrdinalIgnoreCase)
                    || etiqueta.Contains("ganancia", StringComparison.OrdinalIgnoreCase))
                {
                    lista[i] = new InformePdfKpi(lista[i].Etiqueta, "No calculable", null);
                }
            }

            return lista;
        }

        /// <summary>
        /// Maps summary-level metric keys to display names; an unknown key is shown as it is rather
        /// than dropped.
        /// </summary>
        private static string DescribirMetricaParcial(string metrica) => metrica switch
        {
            "UnidadesTotales" => "Unidades totales",
            "ValorizacionCosto" => "Valorización a costo",
            "ValorizacionVenta" => "Valorización a venta",
            _ => metrica
        };

        /// <summary>
        /// Same mapping for the per-group metric keys listed in the Estado column.
        /// </summary>
        private static string DescribirMetricaGrupo(string metrica) => metrica switch
        {
            "Unidades" => "Unidades",
            "ValorCosto" => "Valor a costo",
            "ValorVenta" => "Valor a venta",
            _ => metrica
        };

        /// <summary>
        /// Header cell styled by ReportPdfDesign.TableHeader, with small white semibold text.
        /// Setting derecha right-aligns it, so numeric headers line up with their values.
        /// </summary>
        private static void EncabezadoCelda(TableCellDescriptor header, string texto, bool derecha = false)
        {
            var cabecera = header.Cell().Element(ReportPdfDesign.TableHeader);

            if (derecha)
            {
                cabecera.AlignRight().Text(texto).FontSize(7.5f).SemiBold().FontColor(Colors.White);
            }
            else
            {
                cabecera.Text(texto).FontSize(7.5f).SemiBold().FontColor(Colors.White);
            }
        }

        /// <summary>
        /// Adds one body cell: ink text unless a color is given, semibold when fuerte is set,
        /// right-aligned for numbers. Each call takes the next cell position of the table, so
        /// callers must call it exactly once per column in every row.
        /// </summary>
        private static void Celda(TableDescriptor table, string texto, int fila, bool derecha = false, bool fuerte = false, string? color = null)
        {
            IContainer celda = table.Cell().Element(x => ReportPdfDesign.TableCell(x, fila));
            var bloque = derecha
                ? celda.AlignRight().Text(texto)
                : celda.Text(texto);

            var estilo = bloque.FontSize(8).FontColor(color ?? ReportPdfDesign.Ink);

            if (fuerte)
            {
                estilo.SemiBold();
            }
        }

        /// <summary>
        /// Total-row cell with its own surface background and top border instead of the row
        /// styling, always semibold. It right-aligns by default, so label cells pass derecha:
        /// false.
        /// </summary>
        private static void CeldaTotal(TableDescriptor table, string texto, bool derecha = true)
        {
            var celda = table.Cell()
                .Background(ReportPdfDesign.Surface)
                .BorderTop(1)
                .BorderColor(ReportPdfDesign.Line)
                .PaddingVertical(6)
                .PaddingHorizontal(8);
            var bloque = derecha
                ? celda.AlignRight().Text(texto)
                : celda.Text(texto);

            bloque.FontSize(8).SemiBold().FontColor(ReportPdfDesign.Ink);
        }

        #endregion

        #region Tablas de secciones

        /// <summary>
        /// Draws one grouping table with a TOTAL row. An Estado column is added when at least one
        /// group has partial metrics. That decision is made once, so the column definition, header,
        /// every row and the total row all agree on six cells, or five when no group is partial.
        /// </summary>
        private static void TablaGrupos(ColumnDescriptor column, string titulo, string etiqueta, IReadOnlyList<StockReportGroup> grupos)
        {
            var lista = grupos ?? new List<StockReportGroup>();
            TituloSeccion(column, titulo, lista.Count);

            if (lista.Count == 0)
            {
                SinDatos(column, "Sin datos para agrupar.");
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                var conEstado = lista.Any(grupo => grupo.MetricasParciales.Count > 0);

                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(2.8f);
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1.2f);
                    columns.RelativeColumn(1.5f);
                    columns.RelativeColumn(1.5f);

                    if (conEstado)
                    {
                        columns.RelativeColumn(1.3f);
                    }
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, etiqueta);
                    EncabezadoCelda(header, "Productos", derecha: true);
                    EncabezadoCelda(header, "Unidades", derecha: true);
                    EncabezadoCelda(header, "Valor a costo", derecha: true);
                    EncabezadoCelda(header, "Valor a venta", derecha: true);

                    if (conEstado)
                    {
                        EncabezadoCelda(header, "Estado");
                    }
                });

                for (var i = 0; i < lista.Count; i++)
                {
                    var grupo = lista[i];

                    Celda(table, grupo.Nombre, i, fuerte: true);
                    Celda(table, grupo.Productos.ToString("N0", Cultura), i, derecha: true);
                    Celda(table, FormatearCantidad(grupo.Unidades), i, derecha: true);
                    Celda(table, FormatearMoneda(grupo.ValorCosto), i, derecha: true);
                    Celda(table, FormatearMoneda(grupo.ValorVenta), i, derecha: true);

                    if (conEstado)
                    {
                        EstadoGrupo(table, grupo, i);
                    }
                }

                // The totals are recomputed from the rows shown, not read from the summary; groups
                // with 3 and 4 products give 7.
                CeldaTotal(table, "TOTAL", derecha: false);
                CeldaTotal(table, lista.Sum(g => g.Productos).ToString("N0", Cultura));
                CeldaTotal(table, FormatearCantidad(lista.Sum(g => g.Unidades)));
                CeldaTotal(table, FormatearMoneda(lista.Sum(g => g.ValorCosto)));
                CeldaTotal(table, FormatearMoneda(lista.Sum(g => g.ValorVenta)));

                if (conEstado)
                {
                    CeldaTotal(table, string.Empty);
                }
            });
        }

        /// <summary>
        /// Lists products whose sale price is below their cost. The whole section, title included,
        /// is left out when there are none. The difference is drawn in the danger color when
        /// positive and in ink otherwise.
        /// </summary>
        private static void TablaBajoCosto(ColumnDescriptor column, IReadOnlyList<StockReportCostIssue> items)
        {
            var lista = items ?? new List<StockReportCostIssue>();

            if (lista.Count == 0)
            {
                return;
            }

            TituloSeccion(column, "Precio de venta por debajo del costo", lista.Count);

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(3f);
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(1.4f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, "Artículo");
                    EncabezadoCelda(header, "Cant.", derecha: true);
                    EncabezadoCelda(header, "Costo unit.", derecha: true);
                    EncabezadoCelda(header, "P. venta", derecha: true);
                    EncabezadoCelda(header, "Diferencia", derecha: true);
                });

                for (var i = 0; i < lista.Count; i++)
                {
                    var issue = lista[i];

                    Celda(table, issue.Articulo, i, fuerte: true);
                    Celda(table, FormatearCantidad(issue.Cantidad), i, derecha: true);
                    Celda(table, FormatearMoneda(issue.PrecioUnitario), i, derecha: true);
                    Celda(table, FormatearMoneda(issue.PrecioVenta), i, derecha: true);
                    Celda(table, FormatearMoneda(issue.Diferencia), i, derecha: true, fuerte: true, color: issue.Diferencia > 0 ? ReportPdfDesign.Danger : ReportPdfDesign.Ink);
                }

                // The total row fills all five cells: the label, the summed quantity, two blanks
                // under the unit prices and the summed difference.
                CeldaTotal(table, "IMPACTO LISTADO", derecha: false);
                CeldaTotal(table, FormatearCantidad(lista.Sum(i => i.Cantidad)));
                CeldaTotal(table, string.Empty);
                CeldaTotal(table, string.Empty);
                CeldaTotal(table, FormatearMoneda(lista.Sum(i => i.Diferencia)));
            });
        }

        /// <summary>
        /// Lists the contributions left out of the stock calculation, each with its id, article and
        /// detail. Null entries are dropped, and the section is skipped when nothing remains.
        /// </summary>
        private static void TablaExcluidos(ColumnDescriptor column, IReadOnlyList<StockReportExcludedValue> excluidos)
        {
            var lista = (excluidos ?? Array.Empty<StockReportExcludedValue>()).Where(item => item != null).ToList();

            if (lista.Count == 0)
            {
                return;
            }

            TituloSeccion(column, "Aportes no incluidos en el cálculo", lista.Count);

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(0.7f);
                    columns.RelativeColumn(3f);
                    columns.RelativeColumn(3.4f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, "N°", derecha: true);
                    EncabezadoCelda(header, "Artículo");
                    EncabezadoCelda(header, "Detalle");
                });

                for (var i = 0; i < lista.Count; i++)
                {
                    var item = lista[i];

                    // Ids use the fixed culture and are right-aligned like the other numbers.
                    Celda(table, item.Id.ToString(Cultura), i, derecha: true);
                    Celda(table, item.Articulo, i, fuerte: true);
                    Celda(table, item.Detalle, i);
                }
            });
        }

        /// <summary>
        /// Fills the Estado cell of one group. A group without partial metrics shows a muted
        /// Completo; otherwise it shows Parcial in the warning color, above the readable names of
        /// the affected metrics.
        /// </summary>
        private static void EstadoGrupo(TableDescriptor table, StockReportGroup grupo, int fila)
        {
            IContainer celda = table.Cell().Element(x => ReportPdfDesign.TableCell(x, fila));

            if (grupo.MetricasParciales.Count == 0)
            {
                celda.Text("Completo").FontSize(7.5f).FontColor(ReportPdfDesign.Muted);
                return;
            }

            celda.Column(bloque =>
            {
                bloque.Item().Text("Parcial").FontSize(8).SemiBold().FontColor(ReportPdfDesign.Warning);
                bloque.Item().PaddingTop(2).Text(string.Join(", ", grupo.MetricasParciales.Select(DescribirMetricaGrupo))).FontSize(7).FontColor(ReportPdfDesign.Muted);
            });
        }

        /// <summary>
        /// Ranks sellers or clients by sale count and amount. The list is read without a null
        /// check, so callers pass an empty list instead, as GenerarVentasPdf does. The subtotal
        /// covers only the listed rows, which the SUBTOTAL LISTADO label states.
        /// </summary>
        private static void TablaNombres(ColumnDescriptor column, string titulo, string encabezado, IReadOnlyList<InformeVentasPdfFilaNombre> filas, CancellationToken token, string mensajeVacio)
        {
            TituloSeccion(column, titulo, filas.Count);

            if (filas.Count == 0)
            {
                SinDatos(column, mensajeVacio);
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(3f);
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1.4f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, encabezado);
                    EncabezadoCelda(header, "Ventas", derecha: true);
                    EncabezadoCelda(header, "Monto", derecha: true);
                });

                for (var i = 0; i < filas.Count; i++)
                {
                    // Checked once per row, so a long listing can be cancelled partway through the
                    // table.
                    token.ThrowIfCancellationRequested();
                    Celda(table, filas[i].Nombre, i, fuerte: true);
                    Celda(table, filas[i].Cantidad.ToString("N0", Cultura), i, derecha: true);
                    Celda(table, FormatearMoneda(filas[i].Monto), i, derecha: true);
                }

                CeldaTotal(table, "SUBTOTAL LISTADO", derecha: false);
                CeldaTotal(table, filas.Sum(f => f.Cantidad).ToString("N0", Cultura));
                CeldaTotal(table, FormatearMoneda(filas.Sum(f => f.Monto)));
            });
        }

        /// <summary>
        /// Lists products that have stock but no sale in the period, then a line with their
        /// potential value at sale price, the sum of stock times price. Example: 2.5 kg at 1000
        /// plus 4 units at 250 gives 3500. This helper is reached only when the list is not null.
        /// </summary>
        private static void TablaSinVentas(ColumnDescriptor column, IReadOnlyList<InformeVentasPdfFilaSinVenta> filas, CancellationToken token)
        {
            TituloSeccion(column, "Productos con stock sin ventas en el período", filas.Count);

            if (filas.Count == 0)
            {
                SinDatos(column, "Todos los productos con stock registraron ventas en el período.");
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(2.6f);
                    columns.RelativeColumn(1.2f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(0.9f);
                    columns.RelativeColumn(1.3f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, "Producto");
                    EncabezadoCelda(header, "Marca");
                    EncabezadoCelda(header, "Categoría");
                    EncabezadoCelda(header, "Stock", derecha: true);
                    EncabezadoCelda(header, "Precio venta", derecha: true);
                });

                for (var i = 0; i < filas.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var fila = filas[i];

                    Celda(table, fila.Producto, i, fuerte: true);
                    Celda(table, fila.Marca, i);
                    Celda(table, fila.Categoria, i);
                    Celda(table, ConUnidad(fila.Stock, fila.VentaPorPeso), i, derecha: true);
                    Celda(table, FormatearMoneda(fila.Precio), i, derecha: true);
                }
            });

            // This line sits outside the table, so it comes after all rows, and only when there
            // are rows.
            column.Item().PaddingTop(6)
                .Background(ReportPdfDesign.Surface)
                .Padding(8)
                .AlignRight()
                .Text("Valor potencial del stock listado a precio de venta: " + FormatearMoneda(filas.Sum(f => f.Stock * f.Precio)))
                .FontSize(8).SemiBold().FontColor(ReportPdfDesign.Ink);
        }

        /// <summary>
        /// Lists the top-selling products. A blank brand prints as a dash, so that cell is never
        /// empty.
        /// </summary>
        private static void TablaMasVendidos(ColumnDescriptor column, IReadOnlyList<InformeVentasPdfFilaProducto> filas, CancellationToken token)
        {
            TituloSeccion(column, "Top ventas", filas.Count);

            if (filas.Count == 0)
            {
                SinDatos(column, "Sin productos vendidos en el período.");
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(2.6f);
                    columns.RelativeColumn(1.2f);
                    columns.RelativeColumn(1f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, "Producto");
                    EncabezadoCelda(header, "Marca");
                    EncabezadoCelda(header, "Unidades vendidas", derecha: true);
                });

                for (var i = 0; i < filas.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    Celda(table, filas[i].Producto, i, fuerte: true);
                    Celda(table, string.IsNullOrWhiteSpace(filas[i].Marca) ? "-" : filas[i].Marca, i);
                    // Units go through FormatearCantidad with no unit suffix.
                    Celda(table, FormatearCantidad(filas[i].Unidades), i, derecha: true);
                }
            });
        }

        /// <summary>
        /// Lists the products with the highest profit. Profit is drawn in the positive color from
        /// zero up and in the danger color when negative. The percentage comes from
        /// ReportPdfDesign.FormatAmount with a % sign appended. The subtotal row sums only the
        /// money columns and leaves brand and percentage blank.
        /// </summary>
        private static void TablaGanancias(ColumnDescriptor column, IReadOnlyList<InformeVentasPdfFilaGanancia> filas, CancellationToken token)
        {
            TituloSeccion(column, "Productos con mayor ganancia", filas.Count);

            if (filas.Count == 0)
            {
                SinDatos(column, "Sin datos de ganancia para el período.");
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(2.4f);
                    columns.RelativeColumn(1.1f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(0.9f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, "Producto");
                    EncabezadoCelda(header, "Marca");
                    EncabezadoCelda(header, "Ventas", derecha: true);
                    EncabezadoCelda(header, "Costo", derecha: true);
                    EncabezadoCelda(header, "Ganancia", derecha: true);
                    EncabezadoCelda(header, "%", derecha: true);
                });

                for (var i = 0; i < filas.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var fila = filas[i];

                    Celda(table, fila.Producto, i, fuerte: true);
                    Celda(table, string.IsNullOrWhiteSpace(fila.Marca) ? "-" : fila.Marca, i);
                    Celda(table, FormatearMoneda(fila.Ventas), i, derecha: true);
                    Celda(table, FormatearMoneda(fila.Costo), i, derecha: true);
                    Celda(table, FormatearMoneda(fila.Ganancia), i, derecha: true, fuerte: true,
                        color: fila.Ganancia < 0 ? ReportPdfDesign.Danger : ReportPdfDesign.Positive);
                    Celda(table, ReportPdfDesign.FormatAmount(fila.Porcentaje) + "%", i, derecha: true);
                }

                CeldaTotal(table, "SUBTOTAL DEL RANKING", derecha: false);
                CeldaTotal(table, string.Empty);
                CeldaTotal(table, FormatearMoneda(filas.Sum(f => f.Ventas)));
                CeldaTotal(table, FormatearMoneda(filas.Sum(f => f.Costo)));
                CeldaTotal(table, FormatearMoneda(filas.Sum(f => f.Ganancia)));
                CeldaTotal(table, string.Empty);
            });
        }

        /// <summary>
        /// Lists payment methods with their number of sales and total collected. The last row adds
        /// up counts and totals across the listed methods.
        /// </summary>
        private static void TablaMetodosPago(ColumnDescriptor column, IReadOnlyList<InformeVentasPdfFilaMetodoPago> filas, CancellationToken token)
        {
            TituloSeccion(column, "Métodos de pago", filas.Count);

            if (filas.Count == 0)
            {
                SinDatos(column, "Sin cobros registrados en el período.");
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(2.6f);
                    columns.RelativeColumn(1f);
                    columns.RelativeColumn(1.5f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, "Método");
                    EncabezadoCelda(header, "Ventas", derecha: true);
                    EncabezadoCelda(header, "Total", derecha: true);
                });

                for (var i = 0; i < filas.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    Celda(table, filas[i].Metodo, i, fuerte: true);
                    Celda(table, filas[i].Cantidad.ToString("N0", Cultura), i, derecha: true);
                    Celda(table, FormatearMoneda(filas[i].Total), i, derecha: true);
                }

                CeldaTotal(table, "SUMA DE MÉTODOS", derecha: false);
                CeldaTotal(table, filas.Sum(f => f.Cantidad).ToString("N0", Cultura));
                CeldaTotal(table, FormatearMoneda(filas.Sum(f => f.Total)));
            });
        }

        /// <summary>
        /// Lists the notes issued in the period: date, type, mode, numbers and state as given text,
        /// plus the total in money. The total row keeps the seven cells: a label with the note
        /// count, five blanks and the summed total.
        /// </summary>
        private static void TablaNotas(ColumnDescriptor column, IReadOnlyList<InformeVentasPdfFilaNota> filas, CancellationToken token)
        {
            TituloSeccion(column, "Notas emitidas", filas.Count);

            if (filas.Count == 0)
            {
                SinDatos(column, "Sin notas en el período.");
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1.3f);
                    columns.RelativeColumn(1.3f);
                    columns.RelativeColumn(0.9f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(1.1f);
                    columns.RelativeColumn(1.0f);
                    columns.RelativeColumn(1.2f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, "Fecha");
                    EncabezadoCelda(header, "Tipo");
                    EncabezadoCelda(header, "Modo");
                    EncabezadoCelda(header, "N° fiscal");
                    EncabezadoCelda(header, "Interno");
                    EncabezadoCelda(header, "Estado");
                    EncabezadoCelda(header, "Total ARS", derecha: true);
                });

                for (var i = 0; i < filas.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var nota = filas[i];

                    Celda(table, nota.Fecha, i);
                    Celda(table, nota.Tipo, i);
                    Celda(table, nota.Modo, i);
                    Celda(table, nota.NumeroFiscal, i);
                    Celda(table, nota.NumeroInterno, i);
                    Celda(table, nota.Estado, i);
                    Celda(table, FormatearMoneda(nota.Total), i, derecha: true);
                }

                CeldaTotal(table, $"TOTAL ({filas.Count:N0} notas)", derecha: false);
                CeldaTotal(table, string.Empty, derecha: false);
                CeldaTotal(table, string.Empty, derecha: false);
                CeldaTotal(table, string.Empty, derecha: false);
                CeldaTotal(table, string.Empty, derecha: false);
                CeldaTotal(table, string.Empty, derecha: false);
                CeldaTotal(table, FormatearMoneda(filas.Sum(f => f.Total)));
            });
        }

        /// <summary>
        /// Draws one profit ranking inside the block the caller provides. The money formatter is
        /// passed in, so amounts follow the report culture. When the source had more rows than are
        /// listed, a note under the table says so; 10 listed out of 37 prints Se listan los 10 de
        /// mayor ganancia de 37.
        /// </summary>
        private static void TablaGananciasRanking(ColumnDescriptor column, InformeGananciasPdfRanking ranking,
            Func<decimal, string> dinero)
        {
            var filas = ranking.Filas ?? Array.Empty<InformeGananciasPdfFilaRanking>();

            TituloSeccion(column, ranking.Titulo, filas.Count);

            if (filas.Count == 0)
            {
                SinDatos(column, ranking.MensajeVacio);
                return;
            }

            column.Item().PaddingTop(8).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(3f);
                    columns.RelativeColumn(1.4f);
                    columns.RelativeColumn(0.9f);
                    columns.RelativeColumn(1.4f);
                });

                table.Header(header =>
                {
                    EncabezadoCelda(header, ranking.Encabezado);
                    EncabezadoCelda(header, "Ganancia", derecha: true);
                    EncabezadoCelda(header, "Margen %", derecha: true);
                    EncabezadoCelda(header, "Ventas", derecha: true);
                });

                for (var i = 0; i < filas.Count; i++)
                {
                    var fila = filas[i];
                    Celda(table, fila.Nombre, i, fuerte: true);
                    Celda(table, dinero(fila.Ganancia), i, derecha: true, fuerte: true,
                        color: fila.Ganancia < 0 ? ReportPdfDesign.Danger : ReportPdfDesign.Positive);
                    Celda(table, fila.Margen, i, derecha: true);
                    Celda(table, dinero(fila.Ventas), i, derecha: true);
                }

                CeldaTotal(table, "SUBTOTAL LISTADO", derecha: false);
                CeldaTotal(table, dinero(filas.Sum(f => f.Ganancia)));
                CeldaTotal(table, string.Empty);
                CeldaTotal(table, dinero(filas.Sum(f => f.Ventas)));
            });

            if (ranking.TotalFilas > filas.Count)
            {
                column.Item().PaddingTop(6).Text($"Se listan los {filas.Count.ToString("N0", Cultura)} de mayor ganancia de {ranking.TotalFilas.ToString("N0", Cultura)}.")
                    .FontSize(7.5f).FontColor(ReportPdfDesign.Muted);
            }
        }

        #endregion

        #region Formateo

        /// <summary>
        /// Appends kg only for products sold by weight: 2.5 by weight prints 2,5 kg, and 3 by unit
        /// prints 3.
        /// </summary>
        private static string ConUnidad(decimal valor, bool porPeso)
            => porPeso ? FormatearCantidad(valor) + " kg" : FormatearCantidad(valor);

        /// <summary>
        /// The pattern allows up to 28 decimals, the most a decimal can hold, but drops trailing
        /// zeros, and the decimal separator when nothing follows it. Examples: 1234.500 prints
        /// 1.234,5, 3.00 prints 3 and 0.125 prints 0,125.
        /// </summary>
        internal static string FormatearCantidad(decimal valor)
        {
            return valor.ToString("#,##0.############################", Cultura);
        }

        /// <summary>
        /// Single entry point for money in this class, used by every report except the profit
        /// report, which formats through FmtMoneda.
        /// </summary>
        private static string FormatearMoneda(decimal valor)
        {
            return ReportPdfDesign.FormatMoney(valor);
        }

        #endregion
    }
}
