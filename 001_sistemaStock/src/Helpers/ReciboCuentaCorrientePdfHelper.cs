/*
 * Turns a client's current-account movements into a PDF statement, either as an A4 report or as a
 * continuous thermal receipt. GenerarPdf sorts the movements by date and Id, then sends them to
 * the A4 composers (header, client box, summary cards, table) or to GenerarPdfTermico. Both
 * layouts use CalcularTotales for the debit, credit and closing balance, and the same formatting
 * helpers for money, adjustments and product quantities. GenerarYMostrarResumen writes the A4 or
 * thermal file to the temp folder and then opens a preview window on the WPF UI thread. Business
 * name and address come from application settings and are left out while they are blank or still
 * at their default text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using sistemaStock.Ventanas;
using sistemaStock.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Stateless: every method takes all its data as parameters, so output depends only on the
    /// arguments, the settings read through NombreNegocio/DireccionNegocio and the clock at
    /// generation time.
    /// </summary>
    public static class ReciboCuentaCorrientePdfHelper
    {
        /// <summary>
        /// Passes no note and no product or adjustment dictionaries, so the summary lists only
        /// movement rows, without sale detail lines.
        /// </summary>
        public static void GenerarYMostrarResumen(Cliente cliente, IEnumerable<MovimientoCuentaCorrienteViewModel> movimientos, ClienteCuentaPrintFormat formato = ClienteCuentaPrintFormat.A4)
        {
            // The same instant names the file; the document's own "Emitido" time is taken again
            // inside the generator, so the two can differ by the time spent in between.
            var now = DateTime.Now;
            // The timestamp down to the second keeps repeated summaries for the same client from
            // overwriting each other in the temp folder. RazonSocial goes into the file name with
            // characters not allowed in file names replaced by underscores.
            var razonSocialArchivo = string.Concat((cliente.RazonSocial ?? string.Empty)
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var fileName = $"Resumen_CC_{razonSocialArchivo}_{now:dd-MM-yyyy_HH.mm.ss}.pdf";
            // Files go to the user's temp folder and are not deleted here; the preview window
            // receives only the path.
            var filePath = Path.Combine(Path.GetTempPath(), fileName);

            // Generation runs synchronously on the calling thread and must finish before the
            // preview opens, because the window loads the file from disk.
            GenerarPdf(cliente, movimientos, filePath, "Resumen de Cuenta Corriente", null, formato);
            // Invoke marshals window creation to the UI thread, which WPF requires when this
            // method is called from a background thread; the call blocks until the window has been
            // shown.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Prefers the currently active window as owner so the preview opens above the
                    // screen the user is working on, falling back to the main window.
                    var owner = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive) ?? Application.Current.MainWindow;
                    new PdfPreviewWindow(filePath, "Resumen " + cliente.RazonSocial) { Owner = owner }.Show();
                }
                catch (Exception ex)
                {
                    // Only failures while opening the preview are caught here; an exception from
                    // GenerarPdf propagates to the caller before this point.
                    CustomMessageBox.Show("Error al abrir la vista previa: " + ex.Message, "Error PDF", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Public entry point for both layouts; the optional dictionaries, keyed by sale id, supply
        /// product lines and discount/surcharge amounts printed under the movement that belongs to
        /// that sale.
        /// </summary>
        public static void GenerarPdf(
            Cliente cliente,
            IEnumerable<MovimientoCuentaCorrienteViewModel> movimientos,
            string filePath,
            string titulo,
            string nota,
            ClienteCuentaPrintFormat formato = ClienteCuentaPrintFormat.A4,
            IReadOnlyDictionary<long, IReadOnlyList<VentaItem>> productosPorVenta = null,
            IReadOnlyDictionary<long, CuentaCorrienteVentaAjuste> ajustesPorVenta = null)
        {
            // A null sequence becomes an empty list, so later code can use Count and indexing
            // freely; ordering by Fecha and then Id keeps movements with equal dates in a stable
            // order.
            var ordenados = (movimientos ?? Enumerable.Empty<MovimientoCuentaCorrienteViewModel>())
                .OrderBy(m => m.Fecha)
                .ThenBy(m => m.Id)
                .ToList();

            // Any value other than A4 is treated as thermal; GenerarPdfTermico then chooses
            // between the 58 mm and the wider width.
            if (formato != ClienteCuentaPrintFormat.A4)
            {
                GenerarPdfTermico(cliente, ordenados, filePath, titulo, nota, formato, productosPorVenta, ajustesPorVenta);
                return;
            }

            // Captured once so the header shows a single issue time for the whole document.
            var emitido = DateTime.Now;

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(14, Unit.Millimetre);
                    page.PageColor(Colors.White);
                    // The default style applies to every text element on the page unless a
                    // composer overrides size or color.
                    page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(9).FontColor("#183153"));

                    page.Header().Element(header => ComposeHeader(header, titulo, emitido));
                    // The three blocks stack in order: client box, summary cards, then the
                    // movements table, each separated by fixed top padding in points.
                    page.Content().PaddingTop(13).Column(content =>
                    {
                        content.Item().Element(x => ComposeCliente(x, cliente, nota));
                        content.Item().PaddingTop(10).Element(x => ComposeResumen(x, ordenados));
                        content.Item().PaddingTop(14).Element(x => ComposeContent(x, ordenados, productosPorVenta, ajustesPorVenta));
                    });
                    // The footer text shows the client name on every page of a multi-page
                    // statement.
                    page.Footer().Element(x => ReportPdfDesign.Footer(x,
                        $"Cuenta corriente · {cliente.RazonSocial}"));
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Receives the list already sorted by GenerarPdf; the layout is one long page, as printed
        /// by roll printers.
        /// </summary>
        private static void GenerarPdfTermico(
            Cliente cliente,
            IReadOnlyList<MovimientoCuentaCorrienteViewModel> movimientos,
            string filePath,
            string titulo,
            string nota,
            ClienteCuentaPrintFormat formato,
            IReadOnlyDictionary<long, IReadOnlyList<VentaItem>> productosPorVenta,
            IReadOnlyDictionary<long, CuentaCorrienteVentaAjuste> ajustesPorVenta)
        {
            // Printable width in millimetres: 48 for 58 mm paper, 72 for every other thermal
            // format.
            var widthMm = formato == ClienteCuentaPrintFormat.Thermal58 ? 48f : 72f;
            var fontSize = formato == ClienteCuentaPrintFormat.Thermal58 ? 8.5f : 9f;
            Document.Create(document =>
            {
                document.Page(page =>
                {
                    // Converts millimetres to points (1 in = 25.4 mm = 72 pt): 48 mm gives about
                    // 136 pt and 72 mm about 204 pt. ContinuousSize lets the page height grow with
                    // the content.
                    page.ContinuousSize(widthMm * 72f / 25.4f);
                    page.Margin(0);
                    page.DefaultTextStyle(style => style.FontFamily("Segoe UI").FontSize(fontSize));
                    page.Content().Column(column =>
                    {
                        // Each value is empty unless the user set a real business value, so the
                        // header lines below appear only when configured.
                        var businessName = NombreNegocio();
                        var businessAddress = DireccionNegocio();
                        if (!string.IsNullOrWhiteSpace(businessName))
                        {
                            column.Item().AlignCenter().Text(businessName)
                                .FontSize(fontSize + 1)
                                .SemiBold();
                        }

                        if (!string.IsNullOrWhiteSpace(businessAddress))
                        {
                            column.Item().AlignCenter().Text(businessAddress)
                                .FontSize(fontSize - 0.5f);
                        }

                        // The separator is drawn only when at least one business line was printed,
                        // so an unconfigured business does not leave a rule at the very top.
                        if (!string.IsNullOrWhiteSpace(businessName) ||
                            !string.IsNullOrWhiteSpace(businessAddress))
                        {
                            column.Item().PaddingVertical(4).LineHorizontal(1);
                        }

                        // Title size: 8.5 + 2 = 10.5 pt on 58 mm paper and 9 + 3 = 12 pt
                        // otherwise; widthMm holds exactly 48f or 72f, so the equality test is
                        // exact.
                        column.Item().AlignCenter().Text(titulo).FontSize(fontSize + (widthMm == 48 ? 2 : 3)).Bold();
                        column.Item().AlignCenter().Text($"Emitido: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(fontSize - 0.5f);
                        column.Item().PaddingTop(4).Text("CLIENTE").FontSize(fontSize - 0.5f).SemiBold();
                        column.Item().Text(cliente.RazonSocial).SemiBold();
                        if (!string.IsNullOrWhiteSpace(cliente.DocumentoDisplay)) column.Item().Text(cliente.DocumentoDisplay);
                        if (!string.IsNullOrWhiteSpace(cliente.Domicilio)) column.Item().Text(cliente.Domicilio);
                        if (!string.IsNullOrWhiteSpace(nota)) column.Item().PaddingTop(3).Text(nota.Trim())
                            .FontSize(fontSize - 0.5f)
                            .Italic();
                        column.Item().PaddingVertical(4).LineHorizontal(1);
                        column.Item().PaddingBottom(2).Text("MOVIMIENTOS").FontSize(fontSize - 0.5f).SemiBold().LetterSpacing(0.08f);

                        // Each movement becomes a card with a bottom border; products, adjustments
                        // and the running balance follow its heading line.
                        foreach (var movimiento in movimientos)
                        {
                            column.Item()
                                .BorderBottom(0.5f)
                                .BorderColor(Colors.Black)
                                .PaddingVertical(4)
                                .Column(card =>
                                {
                                    // Shows the debit amount when present, otherwise the credit
                                    // amount; a leading minus is stripped so payments print as
                                    // positive figures.
                                    var importe = (movimiento.ImporteDebeDisplay ?? movimiento.ImporteHaberDisplay ?? string.Empty).TrimStart('-');
                                    card.Item().Row(row =>
                                    {
                                        row.RelativeItem().Text($"{movimiento.Fecha:dd/MM/yyyy}  {movimiento.TipoMovimientoDisplay}")
                                            .SemiBold();
                                        row.AutoItem().AlignRight().Text(importe)
                                            .SemiBold();
                                    });
                                    if (!string.IsNullOrWhiteSpace(movimiento.Descripcion))
                                        card.Item().Text(movimiento.Descripcion);
                                    // Adds nothing for movements without a positive VentaId or
                                    // when no data exists for that sale.
                                    AddProductosTermico(card, movimiento, productosPorVenta, ajustesPorVenta, fontSize);
                                    // SaldoHistorico is the running balance after this movement; a
                                    // negative value prints with the "a favor" suffix.
                                    AddThermalAmountRow(card, "Saldo", SaldoTexto(movimiento.SaldoHistorico), fontSize);
                                });
                        }

                        // Totals and the balance box are skipped for an empty list, so an empty
                        // receipt ends after the MOVIMIENTOS heading.
                        if (movimientos.Count > 0)
                        {
                            // Totals are computed on the same sorted list, so the balance shown
                            // matches the last card's running balance.
                            var (debe, haber, saldo, ultimaFecha) = CalcularTotales(movimientos);
                            column.Item().PaddingTop(5).Column(resumen =>
                            {
                                AddThermalAmountRow(resumen, "Total de cargos", Moneda(debe), fontSize);
                                AddThermalAmountRow(resumen, "Total de pagos", Moneda(haber), fontSize);
                            });

                            column.Item().PaddingTop(4).Border(1).Padding(4).Column(caja =>
                            {
                                var etiqueta = ultimaFecha.HasValue ? $"SALDO AL {ultimaFecha.Value:dd/MM/yyyy}" : "SALDO";
                                // The sign selects the wording and the amount prints as an
                                // absolute value: −300 reads "A favor del cliente" with 300, and 0
                                // reads "Sin saldo pendiente".
                                var aclaracion = saldo > 0 ? "A pagar por el cliente" : saldo < 0 ? "A favor del cliente" : "Sin saldo pendiente";
                                caja.Item().Text(etiqueta).FontSize(fontSize + 1).Bold();
                                caja.Item().Row(row =>
                                {
                                    row.RelativeItem().AlignBottom().Text(aclaracion).FontSize(fontSize - 0.5f);
                                    row.AutoItem().Text(Moneda(Math.Abs(saldo))).FontSize(fontSize + 3).Bold();
                                });
                            });
                        }

                        // The branding block is appended only when enabled; its size argument is
                        // 32 on 58 mm paper and 40 otherwise.
                        if (PrintBranding.IsEnabled)
                        {
                            column.Item().PaddingTop(7).BorderTop(1).PaddingTop(4).Element(container =>
                                PrintBranding.Compose(container, widthMm == 48 ? 32 : 40));
                        }
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Label fills the remaining width and the value is right-aligned at its natural width,
        /// which keeps amounts flush with the receipt edge.
        /// </summary>
        private static void AddThermalAmountRow(
            ColumnDescriptor column,
            string label,
            string value,
            float fontSize,
            bool bold = false)
        {
            column.Item().Row(row =>
            {
                var labelText = row.RelativeItem().Text(label).FontSize(fontSize);
                var valueText = row.AutoItem().AlignRight().Text(value).FontSize(fontSize);
                // Bold styling is optional and defaults to off.
                if (bold)
                {
                    labelText.SemiBold();
                    valueText.SemiBold();
                }
            });
        }

        /// <summary>
        /// Product lines are indented 6 pt and printed one size smaller than the base font, then
        /// any adjustment rows follow.
        /// </summary>
        private static void AddProductosTermico(
            ColumnDescriptor column,
            MovimientoCuentaCorrienteViewModel movimiento,
            IReadOnlyDictionary<long, IReadOnlyList<VentaItem>> productosPorVenta,
            IReadOnlyDictionary<long, CuentaCorrienteVentaAjuste> ajustesPorVenta,
            float fontSize)
        {
            // The pattern is true for a null VentaId and for zero or negative ids, so only
            // movements tied to a real sale get detail lines.
            if (movimiento.VentaId is not > 0)
                return;

            // A sale with no entry in the dictionary, or a null dictionary, simply prints no
            // product lines; adjustments are still checked.
            if (productosPorVenta != null &&
                productosPorVenta.TryGetValue(movimiento.VentaId.Value, out var items))
            {
                foreach (var item in items)
                {
                    column.Item().PaddingLeft(6).Row(row =>
                    {
                        row.RelativeItem().Text(text =>
                        {
                            text.DefaultTextStyle(style => style.FontSize(fontSize - 1));
                            text.Span(FormatearCantidadProducto(item)).SemiBold();
                            text.Span("  ");
                            text.Span(item.Descripcion ?? "Artículo");
                        });
                        row.AutoItem().AlignRight().Text(CurrencyFormatter.FormatNumber(item.Importe))
                            .FontSize(fontSize - 1);
                    });
                }
            }

            // The adjustment lookup runs even when no products were found, so a sale can show only
            // a discount or surcharge.
            if (TryObtenerAjuste(ajustesPorVenta, movimiento.VentaId.Value, out var ajuste))
                AddAjustesTermicos(column, ajuste, fontSize);
        }

        private static void AddAjustesTermicos(
            ColumnDescriptor column,
            CuentaCorrienteVentaAjuste ajuste,
            float fontSize)
        {
            // TryObtenerAjuste has already made both values non-negative, so only positive amounts
            // produce a row; zero amounts are skipped.
            if (ajuste.Descuento > 0)
                AddThermalAmountRow(column, "Descuento", FormatearImporteAjuste(ajuste.Descuento, true), fontSize - 1);
            if (ajuste.Recargo > 0)
                AddThermalAmountRow(column, "Recargo", FormatearImporteAjuste(ajuste.Recargo, false), fontSize - 1);
        }

        /// <summary>
        /// Top band of the A4 page: a thin accent bar, then the document title on the left and
        /// business data with issue time in a 190 pt column on the right.
        /// </summary>
        private static void ComposeHeader(IContainer container, string titulo, DateTime emitido)
        {
            // Datos del negocio
            var negocio   = NombreNegocio();
            // Both values are empty while the settings are unset or still at their default text,
            // and the matching lines are then skipped.
            var direccion = DireccionNegocio();

            container.Column(column =>
            {
                column.Item().Height(4).Background("#117C83");
                column.Item().PaddingTop(12).Row(row =>
                {
                    // Columna izquierda: título del documento
                    row.RelativeItem().Column(left =>
                    {
                        left.Item().Text("ESTADO DE CUENTA")
                            .FontSize(8).SemiBold().FontColor("#117C83").LetterSpacing(0.6f);
                        left.Item().PaddingTop(3).Text(titulo)
                            .FontSize(19).SemiBold().FontColor("#183153");
                    });

                    // Columna derecha: nombre del negocio + dirección + fecha de emisión
                    row.ConstantItem(190).AlignRight().Column(right =>
                    {
                        if (!string.IsNullOrWhiteSpace(negocio))
                            right.Item().AlignRight().Text(negocio)
                                .FontSize(11).SemiBold().FontColor("#183153");

                        if (!string.IsNullOrWhiteSpace(direccion))
                            right.Item().PaddingTop(2).AlignRight().Text(direccion)
                                .FontSize(8).FontColor("#64748B");

                        right.Item().PaddingTop(4).AlignRight().Text($"Emitido el {emitido:dd/MM/yyyy HH:mm}")
                            .FontSize(8).FontColor("#64748B");
                    });
                });
                // The light rule closes the header; the page content adds its own top padding
                // below it.
                column.Item().PaddingTop(12).LineHorizontal(1).LineColor("#DCE5E9");
            });
        }

        /// <summary>
        /// Client box: name in large type, with document and address joined on one secondary line
        /// only when present; an optional note prints in italics under the box.
        /// </summary>
        private static void ComposeCliente(IContainer container, Cliente cliente, string nota)
        {
            var datos = new List<string>();
            // The check is on NroDoc but the displayed text is DocumentoDisplay, so a client
            // without a document number gets no document entry.
            if (!string.IsNullOrWhiteSpace(cliente.NroDoc))
                datos.Add(cliente.DocumentoDisplay);
            if (!string.IsNullOrWhiteSpace(cliente.Domicilio))
                datos.Add(cliente.Domicilio.Trim());

            container.Column(column =>
            {
                column.Item()
                    .Background("#F3F7F9")
                    .BorderLeft(3)
                    .BorderColor("#117C83")
                    .PaddingVertical(9)
                    .PaddingHorizontal(12)
                    .Column(box =>
                    {
                        box.Item().Text("CLIENTE").FontSize(7.5f).SemiBold().FontColor("#64748B");
                        box.Item().PaddingTop(3).Text(cliente.RazonSocial).FontSize(13).SemiBold().FontColor("#183153");
                        // Without document or address, the secondary line is omitted entirely
                        // instead of printing empty separators.
                        if (datos.Count > 0)
                            box.Item().PaddingTop(2).Text(string.Join("   ·   ", datos)).FontSize(9).FontColor("#64748B");
                    });
                if (!string.IsNullOrWhiteSpace(nota))
                    column.Item().PaddingTop(8).Text(nota.Trim()).Italic().FontSize(9).FontColor("#64748B");
            });
        }

        /// <summary>
        /// Shared by both layouts; the list may be empty, giving (0, 0, 0, null).
        /// </summary>
        internal static (decimal Debe, decimal Haber, decimal Saldo, DateTime? UltimaFecha) CalcularTotales(
            IReadOnlyList<MovimientoCuentaCorrienteViewModel> movimientos)
        {
            // Classification uses which display column is filled, and amounts are summed as
            // absolute values: a charge of 1000 and a payment stored as −400 give Debe 1000 and
            // Haber 400.
            var debe = movimientos.Where(m => m.ImporteDebeDisplay != null).Sum(m => Math.Abs(m.Importe));
            var haber = movimientos.Where(m => m.ImporteHaberDisplay != null).Sum(m => Math.Abs(m.Importe));
            // Re-sorts independently of the caller, so the closing balance comes from the latest
            // movement even if the list arrives unsorted.
            var ultimo = movimientos
                .OrderBy(m => m.Fecha)
                .ThenBy(m => m.Id)
                .LastOrDefault();
            // The balance is the last movement's running balance, not Debe − Haber; with no
            // movements it is 0 and the date is null.
            return (debe, haber, ultimo?.SaldoHistorico ?? 0, ultimo?.Fecha);
        }

        private static string Moneda(decimal importe)
            => importe.ToCurrencyClean(CurrencyFormatter.LocalCulture);

        /// <summary>
        /// Negative balances mean credit in the client's favour: −250 prints as the currency text
        /// for 250 followed by " a favor"; zero and positive values print as plain currency.
        /// </summary>
        internal static string SaldoTexto(decimal saldo)
            => saldo < 0 ? Moneda(Math.Abs(saldo)) + " a favor" : Moneda(saldo);

        private static string NombreNegocio()
            => DatoNegocio(Settings.Default.BusinessName, "Nombre de mi negocio");

        private static string DireccionNegocio()
            => DatoNegocio(Settings.Default.BusinessAddress, "Dirección de mi negocio");

        /// <summary>
        /// Returns an empty string when the value is missing or still equal to the factory default,
        /// otherwise the trimmed value; callers test for empty to hide the line.
        /// </summary>
        internal static string DatoNegocio(string valor, string valorDeFabrica)
            => BusinessDataDefaults.IsMissingOrDefault(valor, valorDeFabrica)
                ? string.Empty
                : valor.Trim();

        /// <summary>
        /// Accent for the balance card: one color for a debt, the same green used for the Haber
        /// column for a credit, and the body text color for zero.
        /// </summary>
        private static string ColorSaldo(decimal saldo)
        {
            if (saldo > 0) return "#B23A48";
            if (saldo < 0) return "#147D64";
            return "#183153";
        }

        /// <summary>
        /// Three summary cards in one row; the balance card gets a relative width of 1.25 against 1
        /// for each total so its longer label fits.
        /// </summary>
        private static void ComposeResumen(IContainer container, IReadOnlyList<MovimientoCuentaCorrienteViewModel> movimientos)
        {
            var (debe, haber, saldo, ultimaFecha) = CalcularTotales(movimientos);

            // The label carries the meaning of the sign because the value prints as an absolute
            // amount; for example −120 on the last movement reads "SALDO A FAVOR AL <date>" with
            // 120.
            var rotuloSaldo = saldo > 0 ? "SALDO DEUDOR" : saldo < 0 ? "SALDO A FAVOR" : "SALDO";
            if (ultimaFecha.HasValue)
                rotuloSaldo += $" AL {ultimaFecha.Value:dd/MM/yyyy}";

            container.Row(row =>
            {
                row.RelativeItem().PaddingRight(7).Element(x => SummaryCard(x,
                    "TOTAL DEBE", Moneda(debe), ReportPdfDesign.Ink));
                row.RelativeItem().PaddingHorizontal(3).Element(x => SummaryCard(x,
                    "TOTAL HABER", Moneda(haber), ReportPdfDesign.Positive));
                row.RelativeItem(1.25f).PaddingLeft(7).Element(x => SummaryCard(x,
                    rotuloSaldo, Moneda(Math.Abs(saldo)), ColorSaldo(saldo)));
            });
        }

        /// <summary>
        /// Light card with a 2 pt bottom border and value text in the given accent color, small
        /// grey label above.
        /// </summary>
        private static void SummaryCard(IContainer container, string label, string value, string accent)
        {
            container
                .Background("#F3F7F9")
                .BorderBottom(2)
                .BorderColor(accent)
                .Padding(10)
                .Column(column =>
                {
                    column.Item().Text(label).FontSize(7.5f).SemiBold().FontColor("#64748B");
                    column.Item().PaddingTop(5).Text(value).FontSize(15).SemiBold().FontColor(accent);
                });
        }

        /// <summary>
        /// Builds the movements table; the QuestPDF table fills cells left to right, so every row
        /// must add exactly six cells or later cells shift into the wrong columns.
        /// </summary>
        private static void ComposeContent(
            IContainer container,
            IReadOnlyList<MovimientoCuentaCorrienteViewModel> movimientos,
            IReadOnlyDictionary<long, IReadOnlyList<VentaItem>> productosPorVenta,
            IReadOnlyDictionary<long, CuentaCorrienteVentaAjuste> ajustesPorVenta)
        {
            // An empty list renders only a centered message; no table and no totals row are drawn.
            if (movimientos.Count == 0)
            {
                container.PaddingTop(14).AlignCenter().Text("No hay movimientos para mostrar.").FontSize(10).FontColor("#64748B");
                return;
            }
            // Computed once: when neither dictionary has entries, detail rows are never
            // considered, even for movements that carry a VentaId.
            var conDetalleVenta = (productosPorVenta != null && productosPorVenta.Count > 0) ||
                                  (ajustesPorVenta != null && ajustesPorVenta.Count > 0);
            // Only the three amounts are used below, for the TOTALES row; ultimaFecha is not shown
            // in the table.
            var (debe, haber, saldo, ultimaFecha) = CalcularTotales(movimientos);

            container.Table(table =>
            {
                // Fixed widths in points for date, type and the three amount columns; Descripción
                // takes all remaining width.
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(58);
                    columns.ConstantColumn(72);
                    columns.RelativeColumn();
                    columns.ConstantColumn(76);
                    columns.ConstantColumn(76);
                    columns.ConstantColumn(92);
                });

                // Header cells repeat at the top of each page when the table breaks across pages.
                table.Header(header =>
                {
                    HeaderCell(header.Cell(), "Fecha");
                    HeaderCell(header.Cell(), "Tipo");
                    HeaderCell(header.Cell(), "Descripción");
                    HeaderCell(header.Cell(), "Debe", right: true);
                    HeaderCell(header.Cell(), "Haber", right: true);
                    HeaderCell(header.Cell(), "Saldo", right: true);
                });

                // The index drives zebra striping in BodyCell; detail rows are not counted, so
                // striping follows movements only.
                for (var i = 0; i < movimientos.Count; i++)
                {
                    var m = movimientos[i];
                    BodyCell(table, m.Fecha.ToString("dd/MM/yyyy"), i);
                    BodyCell(table, m.TipoMovimientoDisplay, i);
                    BodyCell(table, string.IsNullOrWhiteSpace(m.Descripcion) ? "-" : m.Descripcion, i);
                    BodyCell(table, m.ImporteDebeDisplay ?? string.Empty, i, alignRight: true);
                    // Credit amounts are shown without a leading minus and in the positive color;
                    // the running balance is bold and turns green when negative.
                    BodyCell(table, (m.ImporteHaberDisplay ?? string.Empty).TrimStart('-'), i, alignRight: true, color: "#147D64");
                    BodyCell(table, SaldoTexto(m.SaldoHistorico), i, alignRight: true,
                        color: m.SaldoHistorico < 0 ? "#147D64" : "#183153", strong: true);

                    // Detail rows go immediately after the six cells of their movement so they
                    // appear under it.
                    if (conDetalleVenta && m.VentaId is > 0)
                    {
                        // A missing entry becomes an empty array so the item loop below needs no
                        // null check.
                        var items = productosPorVenta != null &&
                                    productosPorVenta.TryGetValue(m.VentaId.Value, out var productosDeVenta)
                            ? productosDeVenta
                            : Array.Empty<VentaItem>();
                        var hayAjuste = TryObtenerAjuste(ajustesPorVenta, m.VentaId.Value, out var ajuste);
                        // Adds a detail row only when there is at least one product or a non-zero
                        // adjustment; otherwise nothing extra appears.
                        if (items.Count > 0 || hayAjuste)
                        {
                            // One cell spanning all six columns keeps the column count aligned for
                            // the next movement row.
                            table.Cell().ColumnSpan(6).Element(ProductCellStyle)
                                .Column(detailColumn =>
                                {
                                    detailColumn.Spacing(1);
                                    foreach (var item in items)
                                    {
                                        detailColumn.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text(text =>
                                            {
                                                text.DefaultTextStyle(style => style.FontSize(8).FontColor("#64748B"));
                                                text.Span(FormatearCantidadProducto(item)).SemiBold();
                                                text.Span("  ");
                                                text.Span(item.Descripcion ?? "Artículo");
                                            });
                                            row.AutoItem().AlignRight().Text(CurrencyFormatter.FormatNumber(item.Importe))
                                                .FontSize(8).FontColor("#64748B");
                                        });
                                    }

                                    // Only positive amounts add a row; TryObtenerAjuste has
                                    // already turned negative stored values into positive ones.
                                    if (ajuste.Descuento > 0)
                                        AddAjusteA4(detailColumn, "Descuento", FormatearImporteAjuste(ajuste.Descuento, true));
                                    if (ajuste.Recargo > 0)
                                        AddAjusteA4(detailColumn, "Recargo", FormatearImporteAjuste(ajuste.Recargo, false));
                                });
                        }
                    }
                }

                // Totals row: three spanned cells plus three amount cells make six, completing the
                // last row. The balance uses SaldoTexto, so a credit shows the "a favor" suffix.
                table.Cell().ColumnSpan(3).Element(TotalCellStyle)
                    .Text("TOTALES").FontSize(8).SemiBold().FontColor("#FFFFFF");
                table.Cell().Element(TotalCellStyle)
                    .AlignRight().Text(Moneda(debe)).FontSize(8.5f).SemiBold().FontColor("#FFFFFF");
                table.Cell().Element(TotalCellStyle)
                    .AlignRight().Text(Moneda(haber)).FontSize(8.5f).SemiBold().FontColor("#FFFFFF");
                table.Cell().Element(TotalCellStyle)
                    .AlignRight().Text(SaldoTexto(saldo)).FontSize(9.5f).SemiBold().FontColor("#FFFFFF");
            });

            // Left padding of 136 equals the date and type columns (58 + 72 = 130) plus the 6 pt
            // body padding, so detail text lines up with the Descripción text.
            static IContainer ProductCellStyle(IContainer cell) => cell
                .Background("#FFFFFF")
                .PaddingLeft(136)
                .PaddingRight(6)
                .PaddingVertical(4)
                .BorderBottom(0.5f)
                .BorderColor("#DCE5E9");

            // Same dark fill as the header cells so the totals row closes the table visually.
            static IContainer TotalCellStyle(IContainer cell) => cell
                .Background("#183153")
                .PaddingVertical(7)
                .PaddingHorizontal(6);
        }

        private static void HeaderCell(IContainer cell, string texto, bool right = false)
        {
            var container = cell.Background("#183153").PaddingVertical(7).PaddingHorizontal(6);
            // Alignment is applied before Text, since it positions the content inside the padded
            // container.
            var text = right ? container.AlignRight() : container;
            text.Text(texto).FontSize(8).SemiBold().FontColor("#FFFFFF");
        }

        /// <summary>
        /// Each call appends the next table cell; the even/odd rowIndex alternates the background,
        /// and the color defaults to the body ink when null.
        /// </summary>
        private static void BodyCell(TableDescriptor table, string value, int rowIndex, bool alignRight = false, string color = null, bool strong = false)
        {
            var container = table.Cell()
                .Background(rowIndex % 2 == 0 ? "#FFFFFF" : "#F3F7F9")
                .BorderBottom(0.5f).BorderColor("#DCE5E9")
                .PaddingVertical(6).PaddingHorizontal(6);
            // Size and color are set on the text returned by either branch so both alignments
            // share the same styling.
            var text = alignRight ? container.AlignRight().Text(value) : container.Text(value);
            text.FontSize(8.5f).FontColor(color ?? "#183153");
            if (strong) text.SemiBold();
        }

        /// <summary>
        /// Grey label and amount row used for discount and surcharge lines inside A4 detail rows.
        /// </summary>
        private static void AddAjusteA4(ColumnDescriptor column, string etiqueta, string importe)
        {
            column.Item().Row(row =>
            {
                row.RelativeItem().Text(etiqueta).FontSize(8.5f)
                    .SemiBold().FontColor(Colors.Grey.Darken2);
                row.AutoItem().AlignRight().Text(importe).FontSize(8.5f)
                    .FontColor(Colors.Grey.Darken2);
            });
        }

        /// <summary>
        /// Returns normalized values: a stored discount of −50 comes back as 50, so callers only
        /// test for greater than zero. The result is TieneAjuste of the normalized pair, so an
        /// entry can exist and still return false.
        /// </summary>
        private static bool TryObtenerAjuste(
            IReadOnlyDictionary<long, CuentaCorrienteVentaAjuste> ajustesPorVenta,
            long ventaId,
            out CuentaCorrienteVentaAjuste ajuste)
        {
            if (ajustesPorVenta != null &&
                ajustesPorVenta.TryGetValue(ventaId, out var encontrado))
            {
                ajuste = new CuentaCorrienteVentaAjuste(
                    Math.Abs(encontrado.Descuento),
                    Math.Abs(encontrado.Recargo));
                return ajuste.TieneAjuste;
            }

            // With a null dictionary or no entry for the sale, the out value is the type's default
            // and the method returns false.
            ajuste = default;
            return false;
        }

        /// <summary>
        /// The sign is chosen by the flag, not by the value: a discount of 50 prints as "- "
        /// followed by the formatted 50, a surcharge as "+ ".
        /// </summary>
        private static string FormatearImporteAjuste(decimal importe, bool esDescuento)
            => $"{(esDescuento ? "-" : "+")} {CurrencyFormatter.FormatNumber(Math.Abs(importe))}";

        /// <summary>
        /// Weighted items show up to three decimals and a unit, for example 1.25 with no unit gives
        /// "1.25 kg"; the invariant culture keeps the dot as decimal separator.
        /// </summary>
        private static string FormatearCantidadProducto(VentaItem item)
        {
            if (item.VentaPorPeso)
            {
                var unidad = string.IsNullOrWhiteSpace(item.UnidadMedida) ? "kg" : item.UnidadMedida.Trim();
                return item.Cantidad.ToString("0.###", CultureInfo.InvariantCulture) + " " + unidad;
            }

            // Whole quantities print without decimals and fractional ones with two: 3 gives "3",
            // 1500 gives "1,500" and 2.5 gives "2.50".
            return item.Cantidad % 1 == 0
                ? item.Cantidad.ToString("N0", CultureInfo.InvariantCulture)
                : item.Cantidad.ToString("N2", CultureInfo.InvariantCulture);
        }
    }
}
