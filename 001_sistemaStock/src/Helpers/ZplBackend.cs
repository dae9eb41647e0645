using System;
using System.Globalization;
using System.Text;
using sistemaStock.Models;

namespace sistemaStock.Helpers {
    public sealed class ZplBackend {
        private readonly int _dpi;

        public ZplBackend(int dpi = 203) {
            _dpi = dpi;
        }

        public string BuildLabel(double widthMm, double heightMm, double gapMm, string code, string name,
            decimal price, bool showName, bool showPrice, bool ventaPorPeso = false,
            BarcodeLabelTemplate template = null, decimal iva = 0m, string dato = null,
            string unidadMedida = null, string talle = null, string color = null, string marca = null) {
            // Relleno vertical de la banda de precio, en puntos.
            int BandPad(int fontDots) => Math.Max(2, fontDots / 8);

            // A template passed in is used as-is. The show flags only take effect through the
            // default template.
            var t = template ?? ThermalLabelContent.BuildDefaultTemplate(widthMm, heightMm, showName, showPrice, talle, color);
            var content = ThermalLabelContent.Build(code, name, price, ventaPorPeso, t, iva, dato, unidadMedida, talle, color, marca);
            // Label size in printer dots.
            int labelDots = Math.Max(8, UnitConv.MmToDots(widthMm, this._dpi));
            int heightDots = Math.Max(8, UnitConv.MmToDots(heightMm, this._dpi));
            // 5% margin per side, in whole dots.
            int contentMarginX = (int)Math.Round(labelDots * 0.05);
            int contentMarginY = (int)Math.Round(heightDots * 0.05);
            int contentX = contentMarginX;
            int y = contentMarginY;
            int contentAvailableWidth = Math.Max(1, labelDots - (2 * contentMarginX));
            int contentAvailableHeight = Math.Max(1, heightDots - (2 * contentMarginY));
            bool isIndumentaria = content.EsIndumentaria; // indumentaria: el talle se imprime como bloque propio dentro del orden
            bool bandaPrecio = content.EsPrecioGrande; // precio en banda negra con texto invertido
            // Other articles with a talle get a filled band on the right side of the label instead.
            bool hasTalleBanda = !isIndumentaria && !bandaPrecio && content.TalleText is not null;
            // A non-positive divisor setting falls back to 3, which also prevents a divide by
            // zero.
            int talleBandaDivisor = Settings.Default.BarcodeTalleDivisor > 0 ? Settings.Default.BarcodeTalleDivisor : 3;
            int talleBandaWidth = hasTalleBanda ? Math.Max(0, contentAvailableWidth / talleBandaDivisor) : 0;
            int leftContentW = Math.Max(1, contentAvailableWidth - talleBandaWidth);
            // Template font sizes are in 96-dpi units for an 80x50 mm baseline; `scale` adapts them to the
            // label size before converting to printer dots.
            double scale = Math.Min(widthMm / 80.0, heightMm / 50.0);
            if (!double.IsFinite(scale) || scale <= 0) { scale = 1.0; }

            // Example: size 12 at scale 1 and 203 dpi is round(25.4) = 25 dots. The result is
            // never below 6 dots.
            int FontDots(double sizeDiu) => Math.Max(6, (int)Math.Round(sizeDiu * scale / 96.0 * this._dpi));

            int priceDots = FontDots(t.PriceFontSize), codeDots = FontDots(t.CodeFontSize),
                nameDots = FontDots(t.NameFontSize), detailDots = FontDots(t.DetailsFontSize),
                marcaDots = FontDots(t.MarcaFontSize), colorDots = FontDots(t.ColorFontSize),
                talleDots = FontDots(t.TalleFontSize);
            int spacing = Math.Max(0, (int)Math.Round(t.Spacing * scale / 96.0 * this._dpi));
            // Barcode height is not scaled with the label; only the fit shrink below reduces it.
            // Its minimum is an eighth of an inch.
            int bcHeight = Math.Max(this._dpi / 8, (int)Math.Round(t.ImageHeight / 96.0 * this._dpi));

            // Bar module width (^BY) and an estimated barcode width, used both for sizing and for horizontal
            // centring. Code 128 uses 11 modules per character plus a fixed overhead for start, check, stop
            // and quiet zone; all-digit codes fall back to the denser digit-pair estimate.
            int n = Math.Max(1, content.Code.Length);
            int modulesPerChar = 11;
            int quietModules = 35;
            int estBarcode = (modulesPerChar * n) + quietModules;
            // Integer division. A code too long for the width gives module 0, which the clamp then
            // raises to 1.
            int module = leftContentW / estBarcode;
            bool compactBarcodeDigits = false;
            // The digit-pair estimate is tried only when the wide estimate cannot reach 2 dots per
            // module. ",A" below then enables the printer's automatic subset choice.
            if (module < 2 && n >= 4 && IsAllDigits(content.Code)) {
                compactBarcodeDigits = true;
                estBarcode = Code128DigitsModules(n);
                module = leftContentW / estBarcode;
            }
            module = Math.Clamp(module, 1, 6);
            // The estimate is capped at the content width, so centring never gives a negative
            // offset.
            int barcodeWidthEstimate = Math.Min(leftContentW, estBarcode * module);

            // Total block height to decide whether everything still fits; shrink down (sizes and inter-block
            // gap) when the configured sizes/gaps overflow the label. Must stay in sync with the emission below.
            int BlockHeight(BarcodeBlockKind kind) => kind switch {
                BarcodeBlockKind.Marca => content.MarcaLine is null ? 0 : marcaDots + spacing,
                BarcodeBlockKind.Articulo => content.NameLine is null ? 0 : EstimateLines(content.NameLine, nameDots, leftContentW, 2) * nameDots + spacing,
                BarcodeBlockKind.Color => content.ColorLine is null ? 0 : colorDots + spacing,
                BarcodeBlockKind.Talle => (!isIndumentaria || content.TalleText is null) ? 0 : talleDots + (spacing * 3),
                BarcodeBlockKind.Precio => content.PriceLine is null ? 0 : (bandaPrecio ? priceDots + (2 * BandPad(priceDots)) : priceDots) + spacing,
                BarcodeBlockKind.CodigoBarras => content.HasBarcode ? bcHeight + spacing + codeDots + spacing : codeDots + spacing,
                BarcodeBlockKind.Impuestos => content.DetailTaxLine is null ? 0 : detailDots + spacing,
                BarcodeBlockKind.PrecioUnidad => content.DetailUnitLine is null ? 0 : detailDots + spacing,
                _ => 0,
            };

            int totalHeight = 0;
            foreach (var kind in content.OrdenBloques) { totalHeight += BlockHeight(kind); }
            // Shrink is applied once and proportionally. The floors of 6 and 10 dots can still
            // leave the total above the available height.
            if (totalHeight > contentAvailableHeight) {
                double fit = (double)contentAvailableHeight / totalHeight;
                priceDots = Math.Max(6, (int)(priceDots * fit));
                codeDots = Math.Max(6, (int)(codeDots * fit));
                nameDots = Math.Max(6, (int)(nameDots * fit));
                detailDots = Math.Max(6, (int)(detailDots * fit));
                marcaDots = Math.Max(6, (int)(marcaDots * fit));
                colorDots = Math.Max(6, (int)(colorDots * fit));
                talleDots = Math.Max(10, (int)(talleDots * fit));
                bcHeight = Math.Max(this._dpi / 10, (int)(bcHeight * fit));
                // Spacing has no floor, so on a badly overflowing label it can drop to 0.
                spacing = (int)(spacing * fit);
            }

            var sb = new StringBuilder(512);
            sb.Append("^XA\r\n");
            sb.Append("^PON\r\n");          // print normal orientation
            sb.Append("^MTD\r\n");          // media type = direct thermal
            sb.Append("^MNY\r\n");          // media tracking = non-continuous (gap/notch) labels
            // Print width and label length from the configured label size.
            sb.Append($"^PW{labelDots}\r\n");
            sb.Append($"^LL{heightDots}\r\n");
            sb.Append("^LH0,0\r\n");
            sb.Append("^LT0\r\n");
            sb.Append("^LS0\r\n");
            // Absolute ^FO coordinates — disable ^FW rotation for bare label content.
            sb.Append("^FWN\r\n");

            y = contentMarginY;
            char justify = content.AlineacionIzquierda ? 'L' : 'C'; // L/C in ^FB

            void EmitPrice() {
                if (content.PriceLine is null) { return; }
                if (bandaPrecio) {
                    int pad = BandPad(priceDots);
                    int bandHeight = priceDots + (2 * pad);
                    // ^GB with thickness equal to the height draws a solid black box.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{1}^GB{2},{3},{3}^FS\r\n",
                        contentX, y, leftContentW, bandHeight);
                    // ^FR reverses the field over the black box, so the price prints white. The
                    // pad offset centres it vertically.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "^FR^FO{0},{1}^A0N,{2},{2}^FB{3},1,0,C^FD{4}^FS\r\n",
                        contentX, y + pad, priceDots, leftContentW, ZplData(content.PriceLine));
                    y += bandHeight + spacing;
                    return;
                }
                AppendCenteredText(sb, contentX, y, leftContentW, priceDots, 1, content.PriceLine, justify);
                y += priceDots + spacing;
            }

            void EmitBarcode() {
                if (!content.HasBarcode) {
                    AppendCenteredText(sb, contentX, y, leftContentW, codeDots, 1, content.CodeText, justify);
                    y += codeDots + spacing;
                    return;
                }
                int barcodeX = content.AlineacionIzquierda
                    ? contentX
                    : contentX + Math.Max(0, (leftContentW - barcodeWidthEstimate) / 2);
                sb.AppendFormat(CultureInfo.InvariantCulture, "^BY{0},2,{1}\r\n", module, bcHeight);
                // ^FH_ is added only when needed, so plain codes go out unescaped.
                bool needsHex = content.Code.IndexOfAny(ZplHexSensitive) >= 0;
                sb.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{1}^BCN,{2},N,N,N{3}{4}^FD{5}^FS\r\n",
                    barcodeX, y, bcHeight,
                    compactBarcodeDigits ? ",A" : string.Empty,
                    needsHex ? "^FH_" : string.Empty,
                    needsHex ? EscapeZplHex(content.Code) : content.Code);
                y += bcHeight + spacing;
                AppendCenteredText(sb, contentX, y, leftContentW, codeDots, 1, content.CodeText, justify);
                y += codeDots + spacing;
            }

            void EmitTalleInline() {
                if (content.TalleText is null) { return; }
                if (string.Equals(content.TalleEstilo, "Simple", StringComparison.OrdinalIgnoreCase)) {
                    AppendCenteredText(sb, contentX, y, leftContentW, talleDots, 1, content.TalleText, 'C');
                    y += talleDots + spacing;
                    return;
                }
                // Talle en un recuadro con borde proporcional a su alto.
                int boxHeight = talleDots + (2 * spacing);
                // Example: 40 dots of talle with 8 spacing gives a 56-dot box and a border of 4.
                int border = Math.Clamp(boxHeight / 12, 2, 8);
                sb.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{1}^GB{2},{3},{4}^FS\r\n",
                    contentX, y, leftContentW, boxHeight, border);
                sb.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{1}^A0N,{2},{2}^FB{3},1,0,C^FD{4}^FS\r\n",
                    contentX, y + spacing, talleDots, leftContentW, ZplData(content.TalleText));
                y += boxHeight + spacing;
            }

            // Emite los bloques en el orden configurado. Si no hay barcode, el codigo va como texto.
            foreach (var block in content.OrdenBloques) {
                switch (block) {
                    case BarcodeBlockKind.Marca:
                        if (content.MarcaLine is not null) {
                            AppendCenteredText(sb, contentX, y, leftContentW, marcaDots, 1, content.MarcaLine, justify);
                            y += marcaDots + spacing;
                        }
                        break;
                    case BarcodeBlockKind.Articulo:
                        if (content.NameLine is not null) {
                            AppendCenteredText(sb, contentX, y, leftContentW, nameDots, maxLines: 2, text: content.NameLine, justify: justify);
                            // Must use the same estimate as BlockHeight, because ^FB wraps on the
                            // printer and the real line count is not known here.
                            y += (EstimateLines(content.NameLine, nameDots, leftContentW, 2) * nameDots) + spacing;
                        }
                        break;
                    case BarcodeBlockKind.Color:
                        if (content.ColorLine is not null) {
                            AppendCenteredText(sb, contentX, y, leftContentW, colorDots, 1, content.ColorLine, justify);
                            y += colorDots + spacing;
                        }
                        break;
                    case BarcodeBlockKind.Talle:
                        if (isIndumentaria) { EmitTalleInline(); }
                        break;
                    case BarcodeBlockKind.Precio:
                        EmitPrice();
                        break;
                    case BarcodeBlockKind.CodigoBarras:
                        EmitBarcode(); // el texto numerico va junto al codigo de barras
                        break;
                    case BarcodeBlockKind.Impuestos:
                        if (content.DetailTaxLine is not null) {
                            AppendCenteredText(sb, contentX, y, leftContentW, detailDots, 1, content.DetailTaxLine, justify);
                            y += detailDots + spacing;
                        }
                        break;
                    case BarcodeBlockKind.PrecioUnidad:
                        if (content.DetailUnitLine is not null) {
                            AppendCenteredText(sb, contentX, y, leftContentW, detailDots, 1, content.DetailUnitLine, justify);
                            y += detailDots + spacing;
                        }
                        break;
                }
            }

            // Talle band: filled strip at the right of the content area with the talle in reversed text.
            if (hasTalleBanda && talleBandaWidth > 0) {
                // The band starts right after the left content area and uses the full content
                // height, whatever y the blocks reached.
                int bandX = contentX + leftContentW;
                sb.AppendFormat(CultureInfo.InvariantCulture, "^FO{0},{1}^GB{2},{3},{2}^FS\r\n",
                    bandX, contentMarginY, talleBandaWidth, contentAvailableHeight);
                // Text height is capped by the band width and half the content height, with a
                // minimum of 10 dots.
                int talleTextH = Math.Max(10, Math.Min(talleBandaWidth, contentAvailableHeight / 2));
                int talleTextY = contentMarginY + Math.Max(0, (contentAvailableHeight - talleTextH) / 2);
                sb.AppendFormat(CultureInfo.InvariantCulture, "^FR^FO{0},{1}^A0N,{2},{2}^FB{3},1,0,C^FD{4}^FS\r\n",
                    bandX, talleTextY, talleTextH, talleBandaWidth,
                    ZplData(content.TalleText));
            }

            sb.Append("^XZ\r\n");
            return sb.ToString();
        }

        // Characters that must be hex-escaped (with ^FH_) inside a barcode ^FD field.
        private static readonly char[] ZplHexSensitive = { '^', '~', '_' };

        private static string EscapeZplHex(string data) {
            var sb = new System.Text.StringBuilder(data.Length + 8);
            foreach (char ch in data) {
                if (Array.IndexOf(ZplHexSensitive, ch) >= 0) {
                    // Example: '^' (0x5E) is sent as "_5E". '_' is escaped too, because it is the
                    // ^FH escape character.
                    sb.Append('_').Append(((int)ch).ToString("X2", CultureInfo.InvariantCulture));
                } else {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        private static bool IsAllDigits(string? text) {
            if (string.IsNullOrEmpty(text)) { return false; }
            foreach (char ch in text) {
                if (ch is < '0' or > '9') { return false; }
            }
            return true;
        }

        /// <summary>
        /// Module count of an all-digit Code 128 barcode: start, one symbol per digit pair, a code switch plus
        /// symbol for an odd trailing digit, check symbol and stop pattern.
        /// </summary>
        private static int Code128DigitsModules(int digits) =>
            11 + (11 * (digits / 2)) + (digits % 2 == 1 ? 22 : 0) + 11 + 13;

        internal static int BandPadding(int fontDots) => Math.Max(2, fontDots / 8);

        /// <summary>
        /// Conservative line count for word-wrapped ^FB text: approximates chars/line from the font's
        /// average advance (0.6 of the glyph height) and the block width, capped at <paramref name="maxLines"/>.
        /// </summary>
        private static int EstimateLines(string text, int fontDots, int widthDots, int maxLines) {
            if (string.IsNullOrEmpty(text) || widthDots <= 0 || fontDots <= 0) { return 1; }
            int charsPerLine = Math.Max(1, (int)(widthDots / (fontDots * 0.6)));
            // Rounds up to whole lines. Example: 20 chars at 10 per line is 2 lines, and the
            // result always stays within 1..maxLines.
            return Math.Clamp((text.Length + charsPerLine - 1) / charsPerLine, 1, Math.Max(1, maxLines));
        }

        private static void AppendCenteredText(StringBuilder sb, int x, int y, int width, int font, int maxLines,
            string text, char justify = 'C') {
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "^FO{0},{1}^A0N,{2},{2}^FB{3},{4},0,{5}^FD{6}^FS\r\n",
                x, y, font, width, maxLines, justify, ZplData(text));
        }

        /// <summary>
        /// Make arbitrary text safe inside a ^FD field: drop control characters and combining diacritics,
        /// replace ZPL command characters with spaces, and keep only ASCII, letters and digits.
        /// </summary>
        private static string ZplData(string? text) {
            if (string.IsNullOrEmpty(text)) { return string.Empty; }
            // NFD decomposition splits an accented letter into base + combining mark(s); dropping the
            // mark leaves the plain base letter, which the firmware renders cleanly.
            string normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalized.Length);
            foreach (char ch in normalized) {
                // Skip combining marks produced above; the base letter already sits in the stream.
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) {
                    continue;
                }
                char sub = ch switch {
                    '\t' or '\n' or '\r' => ' ',
                    '¿' => '?',
                    '¡' => '!',
                    _ => ch,
                };
                if (sub < 32) { continue; }
                // The caret and tilde command prefixes and the backslash are replaced with spaces,
                // so text cannot open a new ZPL command.
                if (sub is '^' or '~' or '\\') { sb.Append(' '); continue; }
                // ASCII verbatim; non-ASCII letters/digits pass through; everything else is dropped.
                if (sub <= '~') { sb.Append(sub); continue; }
                if (sub is '€') { sb.Append("EUR"); continue; }
                if (sub is 'ß') { sb.Append("SS"); continue; }
                // Non-ASCII chars that are neither letters nor digits, such as symbols and
                // punctuation, are dropped without a replacement.
                if (char.IsLetterOrDigit(sub)) { sb.Append(sub); continue; }
            }
            return sb.ToString();
        }
    }

}
