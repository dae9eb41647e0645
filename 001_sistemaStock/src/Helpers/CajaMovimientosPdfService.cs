/*
 * Renders a list of cash-register movements into a PDF in the temp folder with QuestPDF, either as
 * a landscape A4/A3 report or as a continuous-length thermal receipt. GenerateAsync runs the work
 * on the thread pool. BuildDocument sorts the movements and resolves the selected columns once,
 * then passes those same lists to the header, summary and content composers. The request options
 * control grouping, sort direction, which columns appear and whether summaries and subtotals are
 * printed, and the Sucursal dimension is dropped when SucursalContextHelper asks for it. The
 * cancellation token is checked before and after rendering, and per group and per row while the
 * content is composed.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using sistemaStock.Models;
using System.Globalization;
using System.IO;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Stateless helper: every call builds its document only from the request and the static
    /// settings it reads, so concurrent calls share nothing but those settings.
    /// </summary>
    internal static class CajaMovimientosPdfService
    {
        /// <summary>
        /// Printable widths in millimetres, used directly as the page width of thermal output
        /// because the margins there are zero.
        /// </summary>
        private const float Thermal58PrintableWidthMm = 48f;
        private const float Thermal80PrintableWidthMm = 72f;

        /// <summary>
        /// Returns the full path of the written PDF, and the caller is responsible for the file
        /// afterwards. Passing the token to Task.Run means a token that is already cancelled yields
        /// a cancelled task without any rendering.
        /// </summary>
        public static Task<string> GenerateAsync(CajaMovimientosPrintRequest request, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A UTC timestamp plus a GUID without dashes keeps file names distinct even for
                // calls made in the same second.
                string path = Path.Combine(
                    Path.GetTempPath(),
                    $"prirato-caja-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.pdf");
                // BuildDocument only describes the layout. QuestPDF runs the composing lambdas
                // inside GeneratePdf, so the per-group and per-row cancellation checks actually
                // fire during the next line.
                Document document = BuildDocument(request, cancellationToken);
                document.GeneratePdf(path);
                // A cancellation that arrives while rendering is reported as an
                // OperationCanceledException instead of returning the path.
                cancellationToken.ThrowIfCancellationRequested();
                return path;
            }, cancellationToken);
        }

        private static Document BuildDocument(CajaMovimientosPrintRequest request, CancellationToken cancellationToken)
        {
            // Sorted once and materialised, so later Min/Max, Count and grouping passes all
            // enumerate the same fixed order without sorting again.
            List<CajaMovimientoResumen> movements = SortMovements(request.Movements, request.Options).ToList();
            List<ColumnDefinition> columns = GetColumns(request.Options).ToList();
            // Any format other than A4 takes the thermal path. Among those, only Thermal58 gets
            // the narrow width and smaller font, and everything else uses the 72 mm settings.
            bool thermal = request.Options.Format != CajaMovimientosPrintFormat.A4;

            return Document.Create(document =>
            {
                document.Page(page =>
                {
                    if (thermal)
                    {
                        bool is58 = request.Options.Format == CajaMovimientosPrintFormat.Thermal58;
                        float paperWidthMm = is58 ? Thermal58PrintableWidthMm : Thermal80PrintableWidthMm;
                        // A continuous size lets the page height grow with the content, so a
                        // receipt prints as one long page with no page breaks.
                        page.ContinuousSize(paperWidthMm, Unit.Millimetre);
                        page.Margin(0, Unit.Millimetre);
                        page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(is58 ? 8.5f : 9f));
                    }
                    else
                    {
                        // The paper is chosen by column count: 11 or more selected columns switch
                        // to A3 landscape, and 10 or fewer stay on A4 landscape.
                        page.Size(columns.Count > 10 ? PageSizes.A3.Landscape() : PageSizes.A4.Landscape());
                        page.Margin(14, Unit.Millimetre);
                        page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(8.5f).FontColor("#183153"));
                    }

                    // The header receives the already sorted list, so the period it prints matches
                    // the rows below it.
                    page.Header().Element(container => ComposeHeader(container, request, movements));
                    page.Content()
                        .PaddingTop(thermal ? 6 : 12)
                        .PaddingBottom(6)
                        .Element(container =>
                        {
                            // Checked when QuestPDF composes the content, which lets a cancelled
                            // request stop before any group is laid out.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (thermal)
                            {
                                ComposeThermalContent(container, request, movements, columns, cancellationToken);
                            }
                            else
                            {
                                ComposeA4Content(container, request, movements, columns, cancellationToken);
                            }
                        });
                    if (thermal)
                    {
                        page.Footer().Column(column =>
                        {
                            // The branding block is optional. Its size argument is smaller on 58
                            // mm paper, and the caption below only gets top padding when branding
                            // sits above it.
                            if (PrintBranding.IsEnabled)
                            {
                                column.Item().Element(item => PrintBranding.Compose(item,
                                    request.Options.Format == CajaMovimientosPrintFormat.Thermal58 ? 32 : 40));
                            }

                            column.Item()
                                .PaddingTop(PrintBranding.IsEnabled ? 3 : 0)
                                .AlignCenter()
                                .Text("Movimientos de caja")
                                .FontSize(7)
                                .FontColor(Colors.Grey.Darken1);
                        });
                    }
                    else
                    {
                        // The A4 layout delegates its footer to the shared report design, so it
                        // matches the other reports.
                        page.Footer().Element(x => ReportPdfDesign.Footer(x, "Movimientos de caja"));
                    }
                });
            });
        }

        /// <summary>
        /// The A4 branch delegates the banner to ReportPdfDesign.Header and returns early.
        /// Everything after that return builds the centred thermal header, ending with a separator
        /// line.
        /// </summary>
        private static void ComposeHeader(
            IContainer container,
            CajaMovimientosPrintRequest request,
            IReadOnlyCollection<CajaMovimientoResumen> movements)
        {
            bool thermal = request.Options.Format != CajaMovimientosPrintFormat.A4;
            string title = string.IsNullOrWhiteSpace(request.Options.Title)
                ? "Movimientos de caja"
                : request.Options.Title.Trim();

            if (!thermal)
            {
                // The period uses Min and Max of Fecha rather than the first and last rows,
                // because the list may be sorted descending. An empty list gets a fixed message
                // instead, since Min on an empty sequence would throw.
                string period = movements.Count <= 0
                    ? "Sin movimientos en el período seleccionado"
                    : $"Período: {movements.Min(x => x.Fecha):dd/MM/yyyy HH:mm} al {movements.Max(x => x.Fecha):dd/MM/yyyy HH:mm}";

                container.Column(column =>
                {
                    column.Item().Element(x => ReportPdfDesign.Header(x, "Informe de caja", title,
                        request.GeneratedAt, period));
                    if (!string.IsNullOrWhiteSpace(request.GeneratedBy))
                    {
                        column.Item().PaddingTop(7).Text("Preparado por: " + request.GeneratedBy)
                            .FontSize(8)
                            .FontColor("#64748B");
                    }

                    if (!string.IsNullOrWhiteSpace(request.Options.Note))
                    {
                        column.Item().PaddingTop(5).Text(request.Options.Note.Trim())
                            .FontSize(8)
                            .FontColor("#64748B");
                    }
                });
                return;
            }

            container.Column(column =>
            {
                // The business name comes from the application settings, not from the request, and
                // is skipped when blank.
                if (thermal && !string.IsNullOrWhiteSpace(Settings.Default.BusinessName))
                {
                    column.Item().AlignCenter().Text(Settings.Default.BusinessName.Trim())
                        .FontSize(10).SemiBold();
                }

                if (thermal)
                {
                    column.Item().PaddingVertical(2).AlignCenter().Text(title).FontSize(12).Bold();
                }
                // The user part is appended only when GeneratedBy has text, so an anonymous print
                // shows just the issue time.
                column.Item().AlignCenter().Text(
                    $"Emitido: {request.GeneratedAt:dd/MM/yyyy HH:mm}" +
                    (string.IsNullOrWhiteSpace(request.GeneratedBy) ? string.Empty : " | Usuario: " + request.GeneratedBy));

                // Guarded because Min and Max throw on an empty sequence. With no movements, the
                // thermal header simply omits the period line.
                if (movements.Count > 0)
                {
                    column.Item().AlignCenter().Text(
                        $"Período: {movements.Min(x => x.Fecha):dd/MM/yyyy HH:mm} - {movements.Max(x => x.Fecha):dd/MM/yyyy HH:mm}");
                }

                if (!string.IsNullOrWhiteSpace(request.Options.Note))
                {
                    column.Item().PaddingTop(2).AlignCenter().Text(request.Options.Note.Trim()).Italic();
                }

                column.Item().PaddingTop(4).LineHorizontal(1)
                    .LineColor(thermal ? Colors.Black : Colors.Grey.Lighten1);
            });
        }

        /// <summary>
        /// Lays out an optional summary, then one table per group. An empty movement list shows a
        /// message instead of any table.
        /// </summary>
        private static void ComposeA4Content(
            IContainer container,
            CajaMovimientosPrintRequest request,
            IReadOnlyList<CajaMovimientoResumen> movements,
            IReadOnlyList<ColumnDefinition> columns,
            CancellationToken cancellationToken)
        {
            container.Column(root =>
            {
                if (request.Options.IncludeSummary)
                {
                    root.Item().Element(x => ComposeSummary(x, movements, request.Options, compact: false));
                }

                // The return leaves only the root column lambda, so the summary above is still
                // printed when there are no rows.
                if (movements.Count == 0)
                {
                    root.Item().PaddingTop(30)
                        .AlignCenter()
                        .Text("No hay movimientos para los criterios seleccionados.")
                        .FontSize(10)
                        .FontColor("#64748B");
                    return;
                }

                // Tables with more than 10 columns drop to a 7 pt font and use the narrower cell
                // styles below, so the extra columns fit.
                float tableFontSize = columns.Count > 10 ? 7f : 8f;
                bool wideTable = columns.Count > 10;
                // LINQ GroupBy yields groups in order of their first key occurrence and keeps the
                // element order, so both groups and rows follow the sort chosen earlier.
                foreach (IGrouping<string, CajaMovimientoResumen> group in GroupMovements(movements, request.Options))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    root.Item().PaddingTop(14).Table(table =>
                    {
                        table.ColumnsDefinition(definition =>
                        {
                            foreach (ColumnDefinition column in columns)
                            {
                                // Weights are relative. For example, Fecha at 1.2 next to Id at
                                // 0.55 gets about 2.2 times Id's width.
                                definition.RelativeColumn(column.Weight);
                            }
                        });

                        // QuestPDF repeats table header rows on each page the table spans, so the
                        // group banner and column titles reappear after a page break.
                        table.Header(header =>
                        {
                            // The banner spans all columns and only appears for named groups.
                            // Ungrouped output, which has an empty key, shows the column titles
                            // alone.
                            if (!string.IsNullOrWhiteSpace(group.Key))
                            {
                                header.Cell().ColumnSpan((uint)columns.Count)
                                    .Background("#F3F7F9")
                                    .PaddingVertical(6)
                                    .PaddingHorizontal(8)
                                    .Text($"{group.Key}  /  {group.Count():N0} movimientos")
                                    .FontSize(9)
                                    .SemiBold()
                                    .FontColor("#183153");
                            }

                            foreach (ColumnDefinition column in columns)
                            {
                                IContainer headerCell = header.Cell().Element(x => TableHeaderCell(x, wideTable));
                                // Id, Sesion and both amount columns are right-aligned in the
                                // header so they line up with their body cells.
                                if (IsNumericColumn(column.Key))
                                {
                                    headerCell.AlignRight().Text(column.Header)
                                        .FontSize(tableFontSize)
                                        .SemiBold()
                                        .FontColor("#FFFFFF");
                                }
                                else
                                {
                                    headerCell.Text(column.Header)
                                        .FontSize(tableFontSize)
                                        .SemiBold()
                                        .FontColor("#FFFFFF");
                                }
                            }
                        });

                        int row = 0;
                        foreach (CajaMovimientoResumen movement in group)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // The index is copied into a local so each cell's closure keeps this
                            // row's value for alternate-row shading. Numbering restarts at 0 in
                            // every group.
                            int currentRow = row++;
                            foreach (ColumnDefinition column in columns)
                            {
                                IContainer cell = table.Cell()
                                    .Element(x => TableBodyCell(x, currentRow, wideTable));
                                if (IsNumericColumn(column.Key))
                                {
                                    cell.AlignRight().Text(column.Value(movement)).FontSize(tableFontSize);
                                }
                                else
                                {
                                    cell.Text(column.Value(movement)).FontSize(tableFontSize);
                                }
                            }
                        }
                    });

                    // The subtotal adds the signed local amounts, so incomes and expenses cancel.
                    // For example, +1000 and -300 give 700. It is printed only for named groups.
                    if (request.Options.IncludeSubtotals && !string.IsNullOrWhiteSpace(group.Key))
                    {
                        root.Item().Background("#F3F7F9").Padding(8)
                            .AlignRight()
                            .Text("Subtotal del grupo: " + FormatArs(group.Sum(x => x.MontoArsVisual)))
                            .SemiBold().FontColor("#183153");
                    }
                }
            });
        }

        /// <summary>
        /// The set of keys whose cells are right-aligned. Any other key is laid out as left-aligned
        /// text.
        /// </summary>
        private static bool IsNumericColumn(string key)
        {
            return key is "Id" or "Sesion" or "MontoOriginal" or "MontoArs";
        }

        /// <summary>
        /// Wide tables keep the dark header colour but use only 3 points of horizontal padding, to
        /// save width across many columns.
        /// </summary>
        private static IContainer TableHeaderCell(IContainer container, bool wide)
        {
            if (!wide)
            {
                return ReportPdfDesign.TableHeader(container);
            }

            return container.Background("#183153")
                .PaddingVertical(6)
                .PaddingHorizontal(3);
        }

        /// <summary>
        /// Even rows are white and odd rows tinted, so row 0 is white. Wide tables use tighter
        /// horizontal padding than the shared style.
        /// </summary>
        private static IContainer TableBodyCell(IContainer container, int rowIndex, bool wide)
        {
            if (!wide)
            {
                return ReportPdfDesign.TableCell(container, rowIndex);
            }

            return container
                .Background(rowIndex % 2 == 0 ? "#FFFFFF" : "#F3F7F9")
                .BorderBottom(0.5f)
                .BorderColor("#DCE5E9")
                .PaddingVertical(6)
                .PaddingHorizontal(3);
        }

        /// <summary>
        /// Receipt layout: each movement becomes a small card with no table. The first line of a
        /// card holds the date, the type and the local amount, and the other selected columns
        /// follow as "Header: value" lines.
        /// </summary>
        private static void ComposeThermalContent(
            IContainer container,
            CajaMovimientosPrintRequest request,
            IReadOnlyList<CajaMovimientoResumen> movements,
            IReadOnlyList<ColumnDefinition> columns,
            CancellationToken cancellationToken)
        {
            container.Column(root =>
            {
                if (request.Options.IncludeSummary)
                {
                    root.Item().Element(x => ComposeSummary(x, movements, request.Options, compact: true));
                }

                root.Item().PaddingTop(2).PaddingBottom(1).Text("DETALLE DE MOVIMIENTOS")
                    .FontSize(request.Options.Format == CajaMovimientosPrintFormat.Thermal58 ? 8.5f : 9.5f)
                    .SemiBold();
                // With no movements, GroupBy yields no groups, so only the section title is
                // printed under the header.
                foreach (IGrouping<string, CajaMovimientoResumen> group in GroupMovements(movements, request.Options))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!string.IsNullOrWhiteSpace(group.Key))
                    {
                        root.Item().PaddingTop(5).PaddingBottom(2).Text(group.Key)
                            .FontSize(9).Bold();
                    }

                    foreach (CajaMovimientoResumen movement in group)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        root.Item()
                            .BorderBottom(0.6f)
                            .BorderColor(Colors.Grey.Medium)
                            .PaddingVertical(4)
                            .Column(card =>
                            {
                                card.Item().Row(row =>
                                {
                                    row.RelativeItem().Text($"{movement.Fecha:dd/MM HH:mm} | {movement.TipoDisplay}").Bold();
                                    row.AutoItem().Text(FormatArs(movement.MontoArsVisual)).Bold();
                                });

                                // Date, type and local amount are already on the card's first
                                // line, so they are excluded here. They appear on every card
                                // whether or not those columns were selected.
                                foreach (ColumnDefinition column in columns.Where(x =>
                                             x.Key is not "Fecha" and not "Tipo" and not "MontoArs"))
                                {
                                    string value = column.Value(movement);
                                    // Blank values and the "-" placeholder from EmptyAsFallback
                                    // are skipped, so missing fields take no space on the receipt.
                                    if (!string.IsNullOrWhiteSpace(value) && value != "-")
                                    {
                                        card.Item().Text(column.Header + ": " + value);
                                    }
                                }
                            });
                    }

                    if (request.Options.IncludeSubtotals && !string.IsNullOrWhiteSpace(group.Key))
                    {
                        root.Item().AlignRight().PaddingTop(2).Text(
                            "Subtotal: " + FormatArs(group.Sum(x => x.MontoArsVisual))).Bold();
                    }
                }
            });
        }

        /// <summary>
        /// Ingresos adds every non-negative local amount, so zero counts as income. Egresos adds
        /// the absolute values of negative amounts. For example, +500, -200 and 0 give income 500,
        /// expenses 200 and net 300, which equals the plain signed sum.
        /// </summary>
        private static void ComposeSummary(
            IContainer container,
            IReadOnlyCollection<CajaMovimientoResumen> movements,
            CajaMovimientosPrintOptions options,
            bool compact)
        {
            decimal income = movements.Where(x => x.MontoArsVisual >= 0).Sum(x => x.MontoArsVisual);
            decimal expenses = movements.Where(x => x.MontoArsVisual < 0).Sum(x => Math.Abs(x.MontoArsVisual));

            if (compact)
            {
                container.PaddingBottom(6).Border(0.75f).Padding(5).Column(column =>
                {
                    column.Item().AlignCenter().Text("RESUMEN DE CAJA").FontSize(9.5f).SemiBold();
                    column.Item().PaddingTop(4).Text($"Movimientos: {movements.Count:N0}");
                    column.Item().Text("Ingresos: " + FormatArs(income));
                    column.Item().Text("Egresos: " + FormatArs(expenses));
                    column.Item().PaddingTop(3).Text("Neto: " + FormatArs(income - expenses)).Bold().FontSize(10);
                    // Original-currency totals group by normalised currency code in ascending key
                    // order and add amounts signed by the local amount's sign.
                    if (options.IncludeOriginalCurrencyTotals)
                    {
                        foreach (IGrouping<string, CajaMovimientoResumen> currency in
                                 movements.GroupBy(x => NormalizeCurrency(x.MonedaId)).OrderBy(x => x.Key))
                        {
                            column.Item().Text(currency.Key + ": " +
                                               ReportPdfDesign.FormatAmount(currency.Sum(GetSignedOriginalAmount)));
                        }
                    }
                });
                return;
            }

            container.Column(column =>
            {
                column.Item().Row(row =>
                {
                    // The count is formatted with the es-AR culture, so thousands get that
                    // culture's group separator.
                    row.RelativeItem().PaddingRight(5).Element(x => SummaryMetric(x, "MOVIMIENTOS",
                        movements.Count.ToString("N0", CultureInfo.GetCultureInfo("es-AR")), ReportPdfDesign.Accent));
                    row.RelativeItem().PaddingHorizontal(5).Element(x => SummaryMetric(x, "INGRESOS",
                        FormatArs(income), ReportPdfDesign.Positive));
                    row.RelativeItem().PaddingHorizontal(5).Element(x => SummaryMetric(x, "EGRESOS",
                        FormatArs(expenses), ReportPdfDesign.Danger));
                    row.RelativeItem().PaddingLeft(5).Element(x => SummaryMetric(x, "NETO",
                        FormatArs(income - expenses), ReportPdfDesign.Ink));
                });

                if (options.IncludeOriginalCurrencyTotals)
                {
                    List<IGrouping<string, CajaMovimientoResumen>> currencyTotals = movements
                        .GroupBy(x => NormalizeCurrency(x.MonedaId))
                        .OrderBy(x => x.Key)
                        .ToList();
                    // The list is empty only when there are no movements. In that case the whole
                    // original-currency block is omitted.
                    if (currencyTotals.Count > 0)
                    {
                        column.Item().PaddingTop(8).Text("TOTALES EN MONEDA ORIGINAL")
                            .FontSize(7.5f).SemiBold().FontColor("#64748B");
                        column.Item().PaddingTop(3).Text(string.Join("   /   ", currencyTotals.Select(currency =>
                                currency.Key + ": " + ReportPdfDesign.FormatAmount(currency.Sum(GetSignedOriginalAmount)))))
                            .FontSize(8).FontColor("#183153");
                    }
                }
            });
        }

        /// <summary>
        /// One summary card: a small grey label above a large value, both tinted by the accent
        /// colour that is also used for the bottom border.
        /// </summary>
        private static void SummaryMetric(IContainer container, string label, string value, string accent)
        {
            container.Background("#F3F7F9")
                .BorderBottom(2)
                .BorderColor(accent)
                .Padding(10)
                .Column(column =>
                {
                    column.Item().Text(label).FontSize(7.5f).FontColor("#64748B").SemiBold();
                    column.Item().PaddingTop(5).Text(value).FontSize(14).SemiBold().FontColor(accent);
                });
        }

        /// <summary>
        /// Returns lazily evaluated groups. An empty key means "no grouping": both content
        /// composers then skip the group banner and the subtotal.
        /// </summary>
        private static IEnumerable<IGrouping<string, CajaMovimientoResumen>> GroupMovements(
            IEnumerable<CajaMovimientoResumen> movements,
            CajaMovimientosPrintOptions options)
        {
            // When Sucursal should be hidden, grouping by it falls back to a single unnamed group,
            // so no branch names leak into the output.
            if (options.Grouping == CajaMovimientosPrintGrouping.Sucursal &&
                SucursalContextHelper.ShouldOmitSucursalFromUserInterface)
            {
                return movements.GroupBy(_ => string.Empty);
            }

            // Blank text fields get a "Sin ..." label so those movements form their own named
            // group instead of joining the empty, unnamed one. Session groups use the numeric
            // session id.
            return options.Grouping switch
            {
                CajaMovimientosPrintGrouping.Tipo => movements.GroupBy(x => x.TipoDisplay),
                CajaMovimientosPrintGrouping.Categoria => movements.GroupBy(x => EmptyAsFallback(x.CategoriaNombre, "Sin categoría")),
                CajaMovimientosPrintGrouping.Metodo => movements.GroupBy(x => EmptyAsFallback(x.Metodo, "Sin método")),
                CajaMovimientosPrintGrouping.Usuario => movements.GroupBy(x => EmptyAsFallback(x.UsuarioCajaNombre, "Sin usuario")),
                CajaMovimientosPrintGrouping.Sesion => movements.GroupBy(x => $"Sesión #{x.CajaSesionId}"),
                CajaMovimientosPrintGrouping.Sucursal => movements.GroupBy(x => EmptyAsFallback(x.SucursalNombre, "Sin sucursal")),
                _ => movements.GroupBy(_ => string.Empty)
            };
        }

        /// <summary>
        /// Ties on Fecha are broken by Id in the same direction, which keeps the row order
        /// deterministic between prints.
        /// </summary>
        private static IEnumerable<CajaMovimientoResumen> SortMovements(
            IEnumerable<CajaMovimientoResumen> movements,
            CajaMovimientosPrintOptions options)
        {
            return options.SortAscending
                ? movements.OrderBy(x => x.Fecha).ThenBy(x => x.Id)
                : movements.OrderByDescending(x => x.Fecha).ThenByDescending(x => x.Id);
        }

        /// <summary>
        /// The master list sets the display order. The selection keeps that order, not the order of
        /// options.Columns.
        /// </summary>
        private static IEnumerable<ColumnDefinition> GetColumns(CajaMovimientosPrintOptions options)
        {
            ColumnDefinition[] all =
            {
                new("Fecha", "Fecha", x => x.Fecha.ToString("dd/MM/yyyy HH:mm"), 1.2f),
                new("Id", "ID", x => x.Id.ToString(CultureInfo.InvariantCulture), 0.55f),
                new("Sesion", "Sesión", x => x.CajaSesionId.ToString(CultureInfo.InvariantCulture), 0.65f),
                new("Tipo", "Tipo", x => x.TipoDisplay, 0.95f),
                new("Categoria", "Categoría", x => EmptyAsFallback(x.CategoriaNombre), 1.05f),
                new("Metodo", "Método", x => EmptyAsFallback(x.Metodo), 0.9f),
                new("Entidad", "Entidad", x => EmptyAsFallback(x.EntidadNombre), 1.5f),
                new("Observacion", "Observación", x => EmptyAsFallback(x.Observacion), 1.4f),
                new("DetalleItems", "Items", x => options.IncludeItemDetails
                    ? EmptyAsFallback(x.DetalleItems)
                    : x.CantidadItems.ToString(CultureInfo.InvariantCulture), 1.2f),
                new("Moneda", "Moneda", x => NormalizeCurrency(x.MonedaId), 0.75f),
                new("MontoOriginal", "Importe", x => ReportPdfDesign.FormatAmount(GetSignedOriginalAmount(x)), 0.8f),
                new("MontoArs", MontoLocalHeader, x => FormatArs(x.MontoArsVisual), 0.9f),
                new("Creador", "Creador", x => EmptyAsFallback(x.CreadoPorUsuarioNombre), 0.9f),
                new("UsuarioCaja", "Usuario caja", x => EmptyAsFallback(x.UsuarioCajaNombre), 0.9f),
                new("Terminal", "Terminal", x => EmptyAsFallback(x.TerminalNombre), 0.9f),
                new("Sucursal", "Sucursal", x => EmptyAsFallback(x.SucursalNombre), 0.9f),
                new("Referencia", "Referencia", x => EmptyAsFallback(x.ReferenciaExterna), 1.05f)
            };

            // A Sucursal column is removed when the helper says to hide it, even if it was
            // selected.
            List<ColumnDefinition> selected = all
                .Where(x => options.Columns.Contains(x.Key))
                .Where(x => !SucursalContextHelper.ShouldOmitSucursalFromUserInterface || x.Key != "Sucursal")
                .ToList();
            // If nothing survives the filter, including the case where only Sucursal was chosen
            // and then removed, the table falls back to the single local-amount column instead of
            // having zero columns.
            return selected.Count > 0 ? selected : all.Where(x => x.Key == "MontoArs");
        }

        /// <summary>
        /// The magnitude comes from Monto and the sign from the local amount. For example, Monto 10
        /// with MontoArsVisual -12000 gives -10, and a local amount of zero gives a positive
        /// result.
        /// </summary>
        private static decimal GetSignedOriginalAmount(CajaMovimientoResumen movement)
        {
            decimal sign = movement.MontoArsVisual < 0 ? -1m : 1m;
            return Math.Abs(movement.Monto) * sign;
        }

        /// <summary>
        /// Falls back to the "ARS" code when no business region is configured. It also names the
        /// local-amount column header.
        /// </summary>
        internal static string LocalCurrencyCode =>
            BusinessRegion.IsConfigured ? BusinessRegion.LocalCurrencyCode : "ARS";

        internal static string MontoLocalHeader => "Importe " + LocalCurrencyCode;

        /// <summary>
        /// "PES" in any letter case and blank values both map to the local code. Any other code is
        /// only trimmed, so its letter case is kept as stored.
        /// </summary>
        internal static string NormalizeCurrency(string? currency)
        {
            return string.Equals(currency, "PES", StringComparison.OrdinalIgnoreCase) ? LocalCurrencyCode : EmptyAsFallback(currency, LocalCurrencyCode);
        }

        /// <summary>
        /// Null, empty and whitespace-only values become the fallback, which defaults to "-". Other
        /// values are returned trimmed.
        /// </summary>
        private static string EmptyAsFallback(string? value, string fallback = "-")
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Every local amount and total in this report is formatted through
        /// ReportPdfDesign.FormatMoney.
        /// </summary>
        private static string FormatArs(decimal value) => ReportPdfDesign.FormatMoney(value);

        /// <summary>
        /// Key is matched against options.Columns and IsNumericColumn, Header is the printed label,
        /// Value turns a movement into cell text, and Weight sets the relative table width.
        /// </summary>
        private sealed record ColumnDefinition(string Key, string Header, Func<CajaMovimientoResumen, string> Value, float Weight);
    }
}
