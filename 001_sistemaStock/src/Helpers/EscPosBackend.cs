using System;
using System.Globalization;
using System.Text;
using sistemaStock.Models;

namespace sistemaStock.Helpers {
    /// <summary>
    /// ESC/POS backend: emits the same blocks as <see cref="ZplBackend"/> (title, details, barcode, price)
    /// as text lines, using the printer's native Code-128 (GS k) symbology for the barcode, and ends with a
    /// trailing feed that grows with the configured gap.
    /// Pass <paramref name="encoding"/> to match the target printer's text code page instead of the default.
    /// </summary>
    public sealed class EscPosBackend {
        /// <summary>
        /// Printer resolution in dots per inch; every millimetre size on the label is converted
        /// with it.
        /// </summary>
        private readonly int _dpi;
        private readonly Encoding _encoding;

        public EscPosBackend(int dpi = 203, Encoding? encoding = null) {
            _dpi = dpi;
            // Falls back to the shared ESC/POS encoding when none is passed; either way a clone is
            // stored, so the caller's instance keeps its own fallbacks.
            _encoding = ThermalEncodingEscPosSafeClone(encoding ?? ThermalEncoding.EscPos);
        }

        /// <summary>The encoding this backend serializes text with.</summary>
        public Encoding TextEncoding => _encoding;

        // Clone before overriding fallbacks so the shared encoding instance is never mutated; the clone
        // throws on unmappable chars, which lets Sanitize drop them.
        private static Encoding ThermalEncodingEscPosSafeClone(Encoding encoding) {
            var clone = (Encoding)encoding.Clone();
            clone.EncoderFallback = EncoderFallback.ExceptionFallback;
            clone.DecoderFallback = DecoderFallback.ExceptionFallback;
            return clone;
        }

        /// <summary>
        /// Returns the command stream as a string with one char per byte. The caller must write it
        /// with TextEncoding so that control bytes and code-page text come out unchanged.
        /// </summary>
        public string BuildLabel(double widthMm, double heightMm, double gapMm, string code, string name,
            decimal price, bool showName, bool showPrice, bool ventaPorPeso = false,
            BarcodeLabelTemplate? template = null, decimal iva = 0m, string? dato = null,
            string? unidadMedida = null, string? talle = null, string? color = null, string? marca = null) {
            // Without a template, a default one is built from the size, the show flags, talle and
            // color.
            template ??= ThermalLabelContent.BuildDefaultTemplate(widthMm, heightMm, showName, showPrice, talle, color);
            var content = ThermalLabelContent.Build(code, name, price, ventaPorPeso, template, iva, dato, unidadMedida, talle, color, marca);
            // Barcode height is derived from a third of the label height at the printer DPI, clamped to what
            // ESC/POS supports.
            int bcHeight = Math.Max(50, Math.Min(255, UnitConv.MmToDots(heightMm / 3.0, _dpi)));
            // A negative gap is treated as zero, so it never reduces the trailing feed below two
            // lines.
            int gapDots = UnitConv.MmToDots(Math.Max(0, gapMm), _dpi);
            int widthDots = UnitConv.MmToDots(widthMm, _dpi);
            // Approximate character budget for centering/sanitizing, based on a Font A default width of 12
            // dots per column.
            int maxColumns = Math.Max(12, widthDots / 12);

            // Every Emit helper appends to this builder and resets its own styles before it
            // returns, so one block's style never carries into the next.
            var sb = new StringBuilder();

            void EmitDouble(string text) {
                // GS ! 0x11 turns on double width and double height together. Each character then
                // takes two columns, yet the text is cut to maxColumns, not half of it.
                sb.Append("\x1D!\x11");                  // double width AND height
                sb.Append("\u001BE\u0001");              // emphasized on for extra boldness (thermal text is faint)
                sb.Append(Sanitize(text, maxColumns));
                sb.Append('\n');
                // Emphasis and size are switched off after the newline, so the whole doubled line
                // prints in the enlarged style.
                sb.Append("\u001BE\0");
                sb.Append("\x1D!\0");                    // back to normal width/height for the rest
            }

            // Precio centrado en texto invertido (blanco sobre negro), a doble ancho y alto.
            void EmitPriceBand(string text) {
                // Anchura ampliada (doble ancho) => solo caben mitad de columnas.
                int bandCols = Math.Max(1, maxColumns / 2);
                // Trimming happens before the padding, so the centring is done on the text that
                // really prints. Example: 20 band columns with "$ 1500" (6 chars) gives 14 pad, 7
                // left and 7 right.
                string clean = Sanitize(text, bandCols);
                int totalPad = Math.Max(0, bandCols - clean.Length);
                int left = totalPad / 2;
                int right = totalPad - left;
                sb.Append("\x1D!\x11");                  // doble ancho y alto para el precio
                sb.Append("\u001BE\u0001");              // negrita, como en EmitDouble
                sb.Append("\u001DB\u0001");              // reverso (blanco sobre negro)
                sb.Append(' ', left);
                sb.Append(clean);
                sb.Append(' ', right);
                // Reverse mode is switched off before the newline, so only the padded band prints
                // inverted and not the rest of the line.
                sb.Append("\u001DB\0");
                sb.Append('\n');
                sb.Append("\u001BE\0");
                sb.Append("\x1D!\0");
            }

            void EmitBarcode() {
                if (!content.HasBarcode) {
                    // No barcode symbol possible: print the number as plain text.
                    sb.Append(Sanitize(content.CodeText, maxColumns));
                    sb.Append('\n');
                    return;
                }

                // BARCODE (GS k) runs in Subset B: `{B` + payload. '{' is the code-set escape in the payload,
                // so a literal brace is sent as `{{`.
                string bcBody = content.Code.Replace("{", "{{");
                // Keep the total length (selector + body) within the single-byte length cap.
                const int maxBody = 253;
                // Truncating after the brace doubling can cut a "{{" pair in half and leave a lone
                // '{' at the end of the payload.
                if (bcBody.Length > maxBody) { bcBody = bcBody.Substring(0, maxBody); }

                sb.Append("\x1Dh");                      // GS h n: barcode height in dots
                // GS h takes a single byte. bcHeight is clamped to 50..255 above, so the cast to
                // char always fits in one byte.
                sb.Append((char)bcHeight);
                sb.Append("\x1Dw");                      // GS w n: module width
                sb.Append((char)2);                      // 2 dots per module
                sb.Append("\x1Dk");                      // GS k: print barcode
                sb.Append('I');                          // type 73 = CODE128
                // The length byte counts the two selector bytes plus the body, so it stays at or
                // below 255 given maxBody.
                sb.Append((char)(bcBody.Length + 2));    // n = total bytes: `{B` + body
                sb.Append("{B");                         // Subset B selector
                sb.Append(bcBody);
                sb.Append('\n');
                // Human-readable number under the barcode; `content.CodeText` already respects the
                // barcode-text visibility setting (may be empty).
                sb.Append(Sanitize(content.CodeText, maxColumns));
                sb.Append('\n');
            }

            // ESC @ resets any modes left over from an earlier job before the code table and
            // alignment are set.
            sb.Append("\x1B@");                          // initialize printer
            // Code table 16 is selected so that text after Sanitize maps to the glyphs of the
            // configured code page.
            sb.Append("\x1Bt\x10");                      // character code table 16
            sb.Append(content.AlineacionIzquierda ? "\u001Ba\u0000" : "\u001Ba\u0001"); // left / centre
            // Imprime cada bloque del layout en el orden configurado con su estilo propio.
            foreach (var block in content.OrdenBloques) {
                switch (block) {
                    case BarcodeBlockKind.Marca:
                        if (content.MarcaLine is not null) { EmitDouble(content.MarcaLine); }
                        break;
                    case BarcodeBlockKind.Articulo:
                        if (content.NameLine is not null) { sb.Append(Sanitize(content.NameLine, maxColumns)); sb.Append('\n'); }
                        break;
                    case BarcodeBlockKind.Color:
                        if (content.ColorLine is not null) { sb.Append(Sanitize(content.ColorLine, maxColumns)); sb.Append('\n'); }
                        break;
                    case BarcodeBlockKind.Talle:
                        if (content.TalleText is not null) {
                            // Any TalleEstilo other than "Simple" (any case), null included, gets
                            // the bracketed form.
                            string joined = string.Equals(content.TalleEstilo, "Simple", StringComparison.OrdinalIgnoreCase)
                                ? content.TalleText
                                : "[ " + content.TalleText + " ]";
                            EmitDouble(joined);
                        }
                        break;
                    case BarcodeBlockKind.Precio:
                        if (content.PriceLine is not null) {
                            if (content.EsPrecioGrande) { EmitPriceBand(content.PriceLine); }
                            else { EmitDouble(content.PriceLine); }
                        }
                        break;
                    case BarcodeBlockKind.CodigoBarras:
                        EmitBarcode(); // el texto numerico va junto al codigo de barras
                        break;
                    case BarcodeBlockKind.Impuestos:
                        if (content.DetailTaxLine is not null) { sb.Append(Sanitize(content.DetailTaxLine, maxColumns)); sb.Append('\n'); }
                        break;
                    case BarcodeBlockKind.PrecioUnidad:
                        if (content.DetailUnitLine is not null) { sb.Append(Sanitize(content.DetailUnitLine, maxColumns)); sb.Append('\n'); }
                        break;
                }
            }
            // Lineas en blanco al final: dos fijas mas una por cada 24 puntos de separacion configurada.
            int feed = Math.Max(0, gapDots / 24);
            // Example at 203 dpi: a 3 mm gap is 24 dots, which gives 1 extra line, so 3 newlines
            // in total.
            sb.Append('\n', feed + 2);
            return sb.ToString();
        }

        /// <summary>
        /// Strip diacritics and characters the printer encoding can't represent (rather than emitting glyphs the
        /// firmware renders as garbage), trim whitespace, and truncate to the configured receipt width.
        /// </summary>
        private string Sanitize(string text, int maxColumns) {
            // Null, empty or whitespace-only text gives an empty string, so callers print an empty
            // line.
            if (string.IsNullOrWhiteSpace(text)) { return string.Empty; }
            string normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (char ch in normalized) {
                // After FormD, accents are separate non-spacing marks. Dropping them turns "á"
                // into "a".
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) { continue; }
                char sub = ch switch {
                    '\t' or '\n' or '\r' => ' ',
                    '¿' => '?',
                    '¡' => '!',
                    _ => ch,
                };
                // This runs after the swap of tab and newline to space, so the remaining control
                // chars are dropped and cannot inject printer commands.
                if (sub < 32) { continue; }
                if (sub == '€') { sb.Append("EUR"); continue; }
                if (sub == 'ß') { sb.Append("SS"); continue; }
                // Printable ASCII is kept without testing the encoding. Everything above '~' is
                // checked one char at a time against the exception-fallback clone.
                if (sub <= '~') { sb.Append(sub); continue; }
                string one = sub.ToString();
                // Characters the encoding can't represent are dropped.
                try { _encoding.GetBytes(one); sb.Append(one); } catch (EncoderFallbackException) { }
            }
            string result = sb.ToString().Trim();
            if (maxColumns > 0 && result.Length > maxColumns) {
                // The result is trimmed again after cutting, so a line never ends in a space left
                // by the cut.
                result = result.Substring(0, maxColumns).TrimEnd();
            }
            return result;
        }
    }
}
