/*
 * Builds an exchange-ticket PDF for a sale and writes it to a file path. GenerarTicketCambio
 * removes discount and surcharge items, picks a layout spec, and estimates the content height from
 * a line count so it can size and center an A4 page. It then lays out the document with QuestPDF:
 * an optional logo, a fiscal or non-fiscal header, date and references, client data, the item list
 * (a table on A4, stacked blocks on thermal rolls), the item total, the legends, an optional
 * barcode and a footer. The two barcode helpers turn the sale's payload into a sized image slot,
 * or return null when there is nothing to draw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;     // Colors, Sizes
using QuestPDF.Infrastructure;
using sistemaStock.Models; // VentaItem
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        /// <summary>
        /// The PDF is built entirely in memory and only then handed to SavePdfAtomic, so a failure
        /// while laying out the document happens before this call writes anything to destinoPdf.
        /// </summary>
        public static void GenerarTicketCambio(
            IEnumerable<VentaItem> items,
            string destinoPdf,
            TicketFormato formato,
            TicketCambioDatos datos)
        {
            // Only datos and destinoPdf are mandatory; a null items sequence is accepted and
            // treated as empty below.
            if (datos == null) throw new System.ArgumentNullException(nameof(datos));
            if (string.IsNullOrWhiteSpace(destinoPdf))
                throw new System.ArgumentException("El destino del PDF no puede estar vacío.", nameof(destinoPdf));

            // Discount and surcharge lines are dropped here, so they are neither listed nor
            // counted in "Total de artículos"; ToList fixes the set once because it is enumerated
            // several times, including once per copy.
            var resolvedItems = (items ?? System.Linq.Enumerable.Empty<VentaItem>())
                .Where(it => !EsItemDescuento(it) && !EsItemRecargo(it))
                .ToList();
            // datos.EsFiscal selects between the fiscal and non-fiscal spec for the format; the
            // spec supplies the page width, base height and font size used throughout.
            var spec = datos.EsFiscal ? SFiscal(formato) : SNF(formato);

            // TICKET A4: área de contenido y centrado
            const float ticketA4ContentWidthMm = TicketCambioA4ContentWidthMm;   // (210 - 2 - 20) mm
            const float ticketA4ContentHeightMm = TicketCambioA4ContentHeightMm; // (285 - 2 - 8) mm

            float horizontalPaddingMm = 0f;
            float verticalPaddingMm = 0f;

            if (formato == TicketFormato.A4)
            {
                // The padding is half of whatever the spec width exceeds the content width by. For
                // example, a spec width of 210 mm against a content width of 188 mm gives 11 mm on
                // each side; if the spec is narrower, the padding is 0.
                float actualContentWidthMm = MathF.Min(spec.WidthMm, ticketA4ContentWidthMm);
                horizontalPaddingMm = MathF.Max(0, (spec.WidthMm - actualContentWidthMm) / 2f);
            }

            // Texto de garantía
            string leyenda =
                string.IsNullOrWhiteSpace(Properties.Settings.Default.LeyendaTicketCambio)
                    ? "30 días para cambio. Las compras de Outlet y/o Descuento se tomarán al precio abonado. El cambio deberá efectuarse con el ticket y etiqueta en perfecto estado, sin uso, y solo se reconocerá el valor efectivamente abonado."
                    : Properties.Settings.Default.LeyendaTicketCambio;
            // The province comes from datos first and falls back to the configured billing
            // province; the legend is printed only when this returns true and the text is not
            // blank.
            bool tieneLeyendaProvincia = TryObtenerLeyendaProvincia(
                PrimerValorNoVacio(datos.EmisorProvincia, Properties.Settings.Default.ProvinciaFacturacion),
                out string leyendaProvincia);

            // Calcular alto según formato
            int lines = 6;                 // encabezado+filetes
            // The line count starts at 6 for the header and rules, then grows with the client
            // block, each legend and the barcode. EstimateHeightMm combines this count with the
            // items to get the content height.
            lines += EstimateClienteCambioLineCount(datos.Cliente, formato);
            // Legends are counted by wrapping their length at the estimated characters per line
            // for the format, so a longer custom LeyendaTicketCambio makes the estimated page
            // taller.
            if (!string.IsNullOrWhiteSpace(leyenda))
                lines += EstimateTextLineCount(leyenda, formato, EstimateCharactersPerLine(formato));
            if (tieneLeyendaProvincia && !string.IsNullOrWhiteSpace(leyendaProvincia))
                lines += EstimateTextLineCount(leyendaProvincia, formato, EstimateCharactersPerLine(formato));
            // The fiscal header adds business name, address, tax info and VAT lines, so it
            // reserves 6 lines instead of 4. The same condition as the header below must hold, or
            // the estimate drifts from the layout.
            lines += datos.EsFiscal && MostrarDatosFiscales ? 6 : 4;
            // The barcode reserves more lines on wider formats: 10 on T58, 12 on T80 and 18 on A4.
            // This matches its taller slot there.
            if (datos.MostrarCodigoBarras)
                lines += formato switch
                {
                    TicketFormato.T58 => 10,
                    TicketFormato.T80 => 12,
                    TicketFormato.A4 => 18,
                    _ => 10
                };
            float heightMm = EstimateHeightMm(formato, resolvedItems, datos.EsFiscal, lines);
            // The A4 content is centered vertically only when the estimated content fits in the
            // spec height. Taller content gets no vertical padding, so none of the page height is
            // spent on margins.
            if (formato == TicketFormato.A4 && heightMm <= spec.HeightMm)
            {
                float actualContentHeightMm = MathF.Min(spec.HeightMm, ticketA4ContentHeightMm);
                verticalPaddingMm = MathF.Max(0f, (spec.HeightMm - actualContentHeightMm) / 2f);
            }
            // The page height is at least the spec height, at least the estimate plus the safety
            // margin, and never above TicketMaxHeightMm. For example, a 100 mm spec with a 120 mm
            // estimate gives 120 mm plus the margin, unless that passes the cap. Only A4 pages use
            // this value.
            float pageHeightMm = Math.Min(
                TicketMaxHeightMm,
                Math.Max(spec.HeightMm, heightMm + TicketHeightSafetyMarginMm));
            // The logo is loaded once, outside the copy loop, and the same bytes are reused on
            // every page; a null result simply omits the logo.
            byte[] logo = LoadBusinessLogoBytes();

            // Generar
            int fixedCopies = formato == TicketFormato.A4 ? 1 : Math.Max(1, datos.Copias);
            // A4 always prints exactly one copy. Thermal formats print datos.Copias pages, but at
            // least one, so 0 or a negative value still gives a single ticket. Every copy is a
            // full page in the same PDF.
            var pdfBytes = Document.Create(d =>
            {
                for (int copyIndex = 0; copyIndex < fixedCopies; copyIndex++)
                {
                    d.Page(p =>
                    {
                        // A4 gets a fixed page of the computed height, while thermal formats use
                        // ContinuousSize, where the page height follows the content, as on a paper
                        // roll.
                        if (formato == TicketFormato.A4)
                        {
                            // Ticket A4: página vertical con contenido centralizado.
                            p.Size(new PageSize(Mm(spec.WidthMm), Mm(pageHeightMm)));
                        }
                        else
                        {
                            p.ContinuousSize(Mm(spec.WidthMm));
                        }

                        // The 2-unit margin applies to every format. The A4 padding below is added
                        // inside it.
                        p.Margin(2);
                        p.DefaultTextStyle(t => t.FontFamily(GetTicketFontFamily(formato)).FontSize(spec.FontPt));

                        // Content con padding para centralizar en formato A4
                        var contentContainer = p.Content();

                        // Aplicar padding si es necesario (para A4)
                        if (horizontalPaddingMm > 0)
                        {
                            // Padding returns a new inner container, so the variable is
                            // reassigned; the column must be attached to the padded container or
                            // the centering has no effect.
                            contentContainer = contentContainer.PaddingHorizontal(Mm(horizontalPaddingMm));
                        }

                        if (verticalPaddingMm > 0)
                        {
                            contentContainer = contentContainer.PaddingVertical(Mm(verticalPaddingMm));
                        }

                        contentContainer.Column(col =>
                        {
                            col.Spacing(1);

                            if (logo != null)
                            {
                                // The logo's maximum height scales with paper width: 15 mm on T58,
                                // 25 mm on T80 and 40 mm on A4. FitArea then shrinks the image to
                                // fit, keeping its proportions.
                                float logoHeightMm = formato switch
                                {
                                    TicketFormato.T58 => 15f,
                                    TicketFormato.T80 => 25f,
                                    TicketFormato.A4 => 40f,
                                    _ => 40f
                                };
                                col.Item()
                                    .AlignCenter()
                                    .PaddingBottom(Mm(2))
                                    .MaxHeight(Mm(logoHeightMm))
                                    .Image(logo)
                                    .FitArea();
                            }

                            // Encabezado fiscal/no fiscal
                            col.Item().LineHorizontal(1);
                            // The fiscal header needs both the ticket to be fiscal and the global
                            // MostrarDatosFiscales switch; otherwise only the trade name and
                            // address are shown.
                            if (datos.EsFiscal && MostrarDatosFiscales)
                            {
                                string businessName = PrimerValorNoVacio(datos.EmisorRazonSocial, Properties.Settings.Default.RazonSocialEmisor);
                                string businessAddress = PrimerValorNoVacio(datos.EmisorDomicilio, Properties.Settings.Default.DomicilioComercial);
                                if (!string.IsNullOrWhiteSpace(businessName))
                                    col.Item().AlignCenter().Text(businessName).SemiBold();
                                if (!string.IsNullOrWhiteSpace(businessAddress))
                                    col.Item().AlignCenter().Text(businessAddress);
                                var infoFiscal = new List<string>();
                                // The CUIT is reduced to digits whether it comes from datos or
                                // from settings. The numeric setting counts only when it is
                                // greater than 0, so an unset value of 0 never prints "CUIT: 0".
                                string emisorCuit = AfipReceptorValidacion.SoloDigitos(PrimerValorNoVacio(
                                    datos.EmisorCuit,
                                    Properties.Settings.Default.CuitEmisor > 0
                                        ? Properties.Settings.Default.CuitEmisor.ToString()
                                        : null));
                                if (!string.IsNullOrWhiteSpace(emisorCuit))
                                    infoFiscal.Add($"CUIT: {emisorCuit}");
                                // Ingresos Brutos follows the same rule: the value from datos
                                // wins, and the setting is used only when positive.
                                string ingresosBrutos = PrimerValorNoVacio(
                                    datos.EmisorIngresosBrutos,
                                    Properties.Settings.Default.IngresosBrutos > 0
                                        ? Properties.Settings.Default.IngresosBrutos.ToString()
                                        : null);
                                if (!string.IsNullOrWhiteSpace(ingresosBrutos))
                                    infoFiscal.Add($"Ing. Brutos: {ingresosBrutos}");
                                System.DateTime? inicioActividades = datos.EmisorFechaInicioActividades;
                                // The configured start-of-activities date is used only when datos
                                // has none and the setting is later than DateTime.MinValue, which
                                // is how an unset date is told apart.
                                if (!inicioActividades.HasValue
                                    && Properties.Settings.Default.FechaInicioActividades > System.DateTime.MinValue)
                                {
                                    inicioActividades = Properties.Settings.Default.FechaInicioActividades;
                                }
                                if (inicioActividades.HasValue)
                                    infoFiscal.Add($"Inicio Act.: {inicioActividades:dd/MM/yyyy}");
                                // The CUIT, gross income and start date share one centered line,
                                // separated by two spaces, and the line is skipped when none of
                                // them is present.
                                if (infoFiscal.Any())
                                    col.Item().AlignCenter().Text(string.Join("  ", infoFiscal));
                                // The emitter's VAT condition from datos takes priority over the
                                // normalized setting.
                                string condIva = PrimerValorNoVacio(
                                    datos.EmisorCondicionIva,
                                    IvaHelper.NormalizarCondicionIvaEmisor(Properties.Settings.Default.CondicionIvaEmisor));
                                if (!string.IsNullOrWhiteSpace(condIva))
                                    col.Item().AlignCenter().Text("IVA: " + condIva);
                            }
                            else
                            {
                                // For non-fiscal tickets, each field tries the trade name or
                                // address first, then the legal one from datos, then the
                                // configured value; the first non-blank value wins.
                                string businessName = PrimerValorNoVacio(datos.EmisorBusinessName, datos.EmisorRazonSocial, Properties.Settings.Default.BusinessName);
                                string businessAddress = PrimerValorNoVacio(datos.EmisorBusinessAddress, datos.EmisorDomicilio, Properties.Settings.Default.BusinessAddress);
                                if (!string.IsNullOrWhiteSpace(businessName))
                                    col.Item().AlignCenter().Text(businessName).SemiBold();
                                if (!string.IsNullOrWhiteSpace(businessAddress))
                                    col.Item().AlignCenter().Text(businessAddress);
                            }

                            col.Item().LineHorizontal(1);
                            col.Item().AlignCenter()
                                .Text("TICKET DE CAMBIO")
                                .FontSize(spec.FontPt + 3)
                                .SemiBold();
                            col.Item().LineHorizontal(1);

                            // No culture is passed for the date, so "/" becomes the current
                            // culture's date separator. The time uses the invariant culture, so
                            // its ":" is always literal.
                            string fecha = datos.Fecha.ToString("dd/MM/yyyy");
                            string hora = datos.Fecha.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                            col.Item().Text($"Fecha: {fecha}    Hora: {hora}");

                            if (DebeMostrarVendedor(datos))
                                col.Item().Text($"Vendido por: {NormalizarEtiquetaVendedor(datos.VendedorNombre)}");

                            if (!string.IsNullOrWhiteSpace(datos.NumeroInterno))
                                col.Item().Text($"Ticket asociado: {datos.NumeroInterno}");

                            // The invoice number is shown under the same fiscal conditions as the
                            // header. The label is "Factura" followed by the receipt type when
                            // there is one.
                            if (MostrarDatosFiscales && datos.EsFiscal && !string.IsNullOrWhiteSpace(datos.NumeroFiscal))
                            {
                                string fiscal = string.IsNullOrWhiteSpace(datos.TipoComprobante) ? "Factura" : $"Factura {datos.TipoComprobante}";
                                col.Item().Text($"{fiscal}: {datos.NumeroFiscal}");
                            }

                            // IMPORTANTE: Cerrar bloque de encabezado ANTES de validar cliente
                            col.Item().LineHorizontal(1);

                            // Validar y agregar sección de datos del cliente
                            bool clienteAgregado = TryAgregarDatosClienteCambio(col, datos.Cliente);
                            // The closing rule is added only when the client section was actually
                            // rendered; otherwise two rules would sit back to back.
                            if (clienteAgregado)
                            {
                                col.Item().LineHorizontal(1);
                            }

                            // Definir formato de tabla de items
                            if (formato == TicketFormato.A4)
                            {
                                // Tabla de items
                                col.Item()
                                    .Table(t =>
                                    {
                                        // The relative widths total 20.5, so ID and Cant each take
                                        // about 15% of the table and the description about 71%.
                                        t.ColumnsDefinition(c =>
                                        {
                                            c.RelativeColumn(3);
                                            c.RelativeColumn(3);
                                            c.RelativeColumn(14.5f);
                                        });

                                        float headerFont = formato == TicketFormato.T58 ? spec.FontPt - 1 : spec.FontPt;
                                        t.Header(h =>
                                        {
                                            h.Cell().Text("ID").FontSize(headerFont).SemiBold();
                                            h.Cell().Text("Cant").FontSize(headerFont).SemiBold();
                                            h.Cell().Text("Descripción").FontSize(headerFont).SemiBold();
                                        });

                                        float rowFont = formato == TicketFormato.T58 ? spec.FontPt - 1 : spec.FontPt;
                                        foreach (var it in resolvedItems)
                                        {
                                            var cantidad = it.Cantidad;
                                            // A line with zero or negative quantity but a positive
                                            // price is shown as quantity 1. For example, Cantidad
                                            // 0 with PrecioVenta 500 prints "1".
                                            if (cantidad <= 0m && it.PrecioVenta > 0m)
                                                cantidad = 1m;

                                            // The shown ID is the branch product number when it is
                                            // positive, otherwise ProductoId, or empty when
                                            // ProductoId is 0. For example, a null branch number
                                            // with ProductoId 42 prints "42".
                                            var idValue = it.ProductoNumeroSucursal ?? 0L;
                                            var articuloId = idValue > 0
                                                ? idValue.ToString(CultureInfo.InvariantCulture)
                                                : it.ProductoId == 0
                                                    ? string.Empty
                                                    : it.ProductoId.ToString(CultureInfo.InvariantCulture);

                                            t.Cell().Text(articuloId).FontSize(rowFont);
                                            t.Cell().Text(PesoHelper.Format(cantidad, it.VentaPorPeso)).FontSize(rowFont);
                                            // The title and the code go into one rich-text cell.
                                            // The " - " separator appears only when both exist,
                                            // and the code is one point smaller but never below 1
                                            // pt.
                                            t.Cell().Text(text =>
                                            {
                                                var itemParts = BuildTicketItemDescriptionParts(it);
                                                string mainText = itemParts.Titulo;
                                                string barcodeText = itemParts.Codigo;

                                                if (!string.IsNullOrWhiteSpace(mainText))
                                                    text.Span(mainText).FontSize(rowFont);

                                                if (!string.IsNullOrWhiteSpace(barcodeText))
                                                {
                                                    if (!string.IsNullOrWhiteSpace(mainText))
                                                        text.Span(" - ").FontSize(rowFont);

                                                    text.Span(barcodeText)
                                                        .FontSize(Math.Max(1f, rowFont - 1f));
                                                }
                                            });
                                        }
                                    });
                            }
                            else
                            {
                                col.Item().PaddingVertical(Mm(1))
                                    .Column(detalle =>
                                    {
                                        detalle.Item()
                                            .PaddingBottom(Mm(0.8f))
                                            .Text("ARTÍCULOS")
                                            .FontSize(spec.FontPt - 1)
                                            .SemiBold()
                                            .LetterSpacing(0.08f);

                                        // An index loop is used so the divider can be left out
                                        // after the last item.
                                        for (int itemIndex = 0; itemIndex < resolvedItems.Count; itemIndex++)
                                        {
                                            var it = resolvedItems[itemIndex];
                                            // The quantity and ID rules here match the A4 table
                                            // branch, so both layouts show the same values for an
                                            // item.
                                            var cantidad = it.Cantidad;
                                            if (cantidad <= 0m && it.PrecioVenta > 0m)
                                                cantidad = 1m;

                                            var idValue = it.ProductoNumeroSucursal ?? 0L;
                                            var articuloId = idValue > 0
                                                ? idValue.ToString(CultureInfo.InvariantCulture)
                                                : it.ProductoId == 0
                                                    ? string.Empty
                                                    : it.ProductoId.ToString(CultureInfo.InvariantCulture);
                                            var itemParts = BuildTicketItemDescriptionParts(it);
                                            string mainText = itemParts.Titulo;
                                            string barcodeText = itemParts.Codigo;
                                            detalle.Item()
                                                .PaddingVertical(Mm(0.8f))
                                                .Column(itemColumn =>
                                                {
                                                    itemColumn.Spacing(1.5f);
                                                    // The quantity is an AutoItem sized to its own text,
                                                    // and the ID takes the remaining width of the row.
                                                    itemColumn.Item().Row(row =>
                                                    {
                                                        row.RelativeItem().Text($"ID {articuloId}").SemiBold();
                                                        row.AutoItem().Text($"CANT. {PesoHelper.Format(cantidad, it.VentaPorPeso)}").SemiBold();
                                                    });
                                                    if (!string.IsNullOrWhiteSpace(mainText))
                                                        itemColumn.Item().Text(mainText).FontSize(spec.FontPt);

                                                    // The item code gets its own line, two points
                                                    // smaller than the body font and prefixed with
                                                    // "Cód.".
                                                    if (!string.IsNullOrWhiteSpace(barcodeText))
                                                        itemColumn.Item()
                                                            .Text($"Cód. {barcodeText}")
                                                            .FontSize(spec.FontPt - 2);
                                                });

                                            // The grey divider goes only between consecutive
                                            // items. A single item gets none, and the block is
                                            // closed by the full-width rule that follows.
                                            if (itemIndex < resolvedItems.Count - 1)
                                                detalle.Item()
                                                    .LineHorizontal(ThermalQrDividerThickness)
                                                    .LineColor(Colors.Grey.Medium);
                                        }
                                    });
                            }

                            // Cerrar bloque ARTÍCULOS con línea
                            col.Item().LineHorizontal(1);

                            // Totales
                            decimal totalItems = resolvedItems.Sum(it => it.Cantidad);
                            // The "0.##" format drops trailing zeros and keeps at most two
                            // decimals: 3 prints "3", 2.5 prints "2.5" and 1.257 prints "1.26",
                            // using the current culture's decimal separator.
                            col.Item().Text($"Total de artículos: {totalItems:0.##}");
                            col.Item().LineHorizontal(1);

                            // Garantía, etiqueta y código
                            col.Item()
                                .AlignCenter()
                                .Text("Este comprobante carece de valor fiscal")
                                .FontSize(spec.FontPt - 1);
                            col.Item().LineHorizontal(1);

                            // The warranty legend uses the configured text, or the built-in
                            // exchange policy when the setting is blank.
                            if (!string.IsNullOrWhiteSpace(leyenda))
                            {
                                col.Item()
                                    .PaddingTop(2)
                                    .AlignCenter()
                                    .Text(leyenda)
                                    .FontSize(spec.FontPt - 1)
                                    .LineHeight(1.2f);
                            }

                            if (tieneLeyendaProvincia && !string.IsNullOrWhiteSpace(leyendaProvincia))
                            {
                                col.Item()
                                    .PaddingTop(2)
                                    .AlignCenter()
                                    .Text(leyendaProvincia)
                                    .FontSize(spec.FontPt - 1);
                            }

                            // A barcode section appears only when datos carries a non-blank
                            // payload and an image could be generated; otherwise the caption and
                            // the extra rule are skipped too.
                            var barcode = TryBuildHistorialBarcode(datos, formato);
                            if (barcode != null)
                            {
                                col.Item().LineHorizontal(1);
                                // A custom caption is trimmed; a blank one falls back to the
                                // default prompt to scan the code.
                                string barcodeCaption = string.IsNullOrWhiteSpace(datos.BarcodeCaption)
                                    ? "Escaneá este código para abrir la venta"
                                    : datos.BarcodeCaption.Trim();
                                col.Item()
                                    .PaddingTop(2)
                                    .AlignCenter()
                                    .Text(barcodeCaption)
                                    .FontSize(spec.FontPt - 1)
                                    .LineHeight(1.2f);
                                // The slot keeps the height computed for the format, is never
                                // wider than the barcode's reported width, and has a white
                                // background behind padding. The image then fits inside the padded
                                // area, keeping its proportions.
                                col.Item()
                                    .PaddingVertical(2)
                                    .AlignCenter()
                                    .Element(container => container
                                        .MaxWidth(Mm(barcode.WidthMm))
                                        .Height(Mm(barcode.HeightMm))
                                        .Background(Colors.White)
                                        .PaddingHorizontal(Mm(barcode.HorizontalPaddingMm))
                                        .PaddingVertical(Mm(barcode.VerticalPaddingMm))
                                        .AlignCenter()
                                        .Image(barcode.Bytes)
                                        .FitArea());
                            }

                            col.Item().LineHorizontal(1);

                            // Every copy ends with the same footer rendered by
                            // RenderGeneradoConPrirato for the spec and format.
                            col.Item().Element(e => RenderGeneradoConPrirato(e, spec, formato));

                        });
                    });
                }
            }).GeneratePdf();

            SavePdfAtomic(pdfBytes, destinoPdf);
        }

        /// <summary>
        /// Exchange tickets always ask for the compact slot, which is shorter on thermal formats; a
        /// null datos yields no barcode.
        /// </summary>
        private static TicketBarcode TryBuildHistorialBarcode(TicketCambioDatos datos, TicketFormato formato)
        {
            return datos == null
                ? null
                : TryBuildPayloadBarcode(datos.BarcodePayload, formato, compactBarcode: true);
        }

        /// <summary>
        /// Returns null when the payload is blank or no image could be produced; callers treat null
        /// as "no barcode section".
        /// </summary>
        private static TicketBarcode TryBuildPayloadBarcode(
            string payload,
            TicketFormato formato,
            bool compactBarcode = false)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            var normalizedPayload = payload.Trim();
            if (normalizedPayload.Length == 0)
            {
                return null;
            }

            // The tuple is (width, height) in mm for the barcode slot. The compact option lowers
            // the height on T58 and T80, while A4 and any other format ignore it.
            var slotSizeMm = formato switch
            {
                TicketFormato.T58 => compactBarcode ? (Ticket58PrintableWidthMm, 18f) : (Ticket58PrintableWidthMm, 20f),
                TicketFormato.T80 => compactBarcode ? (Ticket80PrintableWidthMm, 20f) : (Ticket80PrintableWidthMm, 24f),
                TicketFormato.A4 => (TicketHeightSafetyMarginMm, 30f),
                _ => (Ticket80PrintableWidthMm, 22f)
            };
            // The horizontal padding is 1.5 mm, or a quarter of the slot width if that is smaller.
            // The vertical padding is a fixed fraction of the slot height, clamped at 0.
            var horizontalPaddingMm = Math.Min(1.5f, slotSizeMm.Item1 / 4f);
            var verticalPaddingMm = Math.Max(0f, slotSizeMm.Item2 * BarcodeVerticalPaddingFraction);
            // The encodable area is the slot minus padding on both sides, never below 1 mm. For
            // example, a 48 mm slot with 1.5 mm padding gives a 45 mm width to encode.
            var encodeWidthMm = Math.Max(1f, slotSizeMm.Item1 - 2f * horizontalPaddingMm);
            var encodeHeightMm = Math.Max(1f, slotSizeMm.Item2 - 2f * verticalPaddingMm);
            var barcode = TryGenerateBarcodeImage(normalizedPayload, encodeWidthMm, encodeHeightMm);

            // An empty image counts as a failure. The reported width is the image width plus both
            // paddings, capped at the slot width: a 40 mm image with 1.5 mm padding in a 48 mm
            // slot reports 43 mm.
            return barcode == null || barcode.Bytes.Length == 0
                ? null
                : new TicketBarcode(
                    barcode.Bytes,
                    Math.Min(slotSizeMm.Item1, barcode.WidthMm + 2f * horizontalPaddingMm),
                    slotSizeMm.Item2,
                    horizontalPaddingMm,
                    verticalPaddingMm);
        }
    }
}
