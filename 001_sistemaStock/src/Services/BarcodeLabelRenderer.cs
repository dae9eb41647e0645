/*
 * Turns a product code into a Code 128 bitmap and builds a WPF label (a padded Border holding a
 * StackPanel or Grid) around it, in one of three layouts. BuildBarcodePanel chooses the layout
 * from the template model. Each layout converts the label size from millimetres to
 * device-independent units and scales the template font sizes against an 80×50 mm reference. It
 * then calls GenerateBarcodeImage, which normalizes the code, sizes and encodes the pixels, and
 * returns a frozen image plus its PNG as base64. The layout adds the blocks in the template order,
 * measures the stack and shrinks text when the measured size exceeds the label. GetWidthFit reuses
 * the same panel builder to check sample items, and two static Interlocked flags keep the
 * normalization dialog and the error report to one per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.Rendering;

namespace sistemaStock.Services
{
    /// <summary>
    /// Utilities that generate and decorate barcode labels.
    /// </summary>
    public static class BarcodeLabelRenderer
    {
        /// <summary>
        /// Reference label size in millimetres. Each layout multiplies template font sizes by
        /// min(wMm/80, hMm/50), so a 60×40 mm label gets min(0.75, 0.8) = 0.75 and a 10 pt name
        /// font becomes 7.5.
        /// </summary>
        private const double BaseLabelWidth = 80d;
        private const double BaseLabelHeight = 50d;
        /// <summary>
        /// WPF lays out in units of 1/96 inch, so 96 serves both as the unit-per-inch factor in
        /// MmToDiu and as the bitmap DPI written into the PNG.
        /// </summary>
        private const double Dpi = 96d;
        private const double MmPerInch = 25.4;
        private const double DiuPerInch = Dpi;
        /// <summary>
        /// Range that SanitizeFontSize clamps every computed font size into, so that scaling by a
        /// tiny or huge factor still leaves a usable TextBlock.
        /// </summary>
        private const double MinAllowedFontSize = 0.5;
        private const double MaxAllowedFontSize = 1024d;
        /// <summary>
        /// Padding as a fraction of the label on each side. An 80 mm label is 302.36 units wide, so
        /// each side gets about 15.12 units and 272.13 remain for content.
        /// </summary>
        public const double DefaultPaddingFraction = 0.05;
        private const double PaddingFraction = DefaultPaddingFraction;
        /// <summary>
        /// NormalizeTargetDimension caps barcode targets at this many inches, that is 20 × 96 =
        /// 1920 units.
        /// </summary>
        private const double MaxInchesForPreview = 20d;
        // Limites operativos para bitmaps WPF. Sin un máximo explícito, valores
        // extremos podían asignar memoria desmedida y reventar el proceso.
        private const int MaxBarcodePreviewWidthPx = 4096;
        /// <summary>
        /// The per-axis pixel caps are applied first and the area cap after them in LimitPixelArea.
        /// Both caps together allow 4096×2048 = 8,388,608 pixels, which the area cap then cuts to
        /// at most 2,000,000.
        /// </summary>
        private const int MaxBarcodePreviewHeightPx = 2048;
        private const long MaxBarcodePreviewPixelArea = 2_000_000L;
        /// <summary>
        /// Only PrecioGrande labels at least this tall let the black price band absorb leftover
        /// height and scale its price up.
        /// </summary>
        private const double PosterMinHeightMm = 100d;

        /// <summary>
        /// Millimetres to device-independent units: 25.4 mm gives 96, and 50 mm gives 188.98.
        /// </summary>
        private static double MmToDiu(double mm) => mm / MmPerInch * DiuPerInch;

        /// <summary>
        /// Built once when the type initializes and reused as the image whenever there is no code
        /// to draw or encoding fails, so callers get a valid PNG in every case.
        /// </summary>
        private static readonly byte[] TransparentPngBytes = GetTransparentPng();

        /// <summary>
        /// One pixel whose four Bgra32 bytes are all zero, including alpha, so the image is fully
        /// transparent.
        /// </summary>
        private static byte[] GetTransparentPng() => EncodeBgraToPng(1, 1, new byte[4]);

        /// <summary>
        /// 0/1 flag set by Interlocked.CompareExchange in NotifyEncoderFailure. Only the first
        /// failure in the process is sent through ErrorReportHelper, while AppLog records every
        /// one.
        /// </summary>
        private static int _encoderFailureReported;

        // Reemplazos aprobados para volver compatibles códigos de barras provenientes
        // de escáneres con teclado internacional. La clave se compara ya normalizada
        // para contemplar secuencias que usan caracteres descompuestos.
        private static readonly IReadOnlyDictionary<char, string> CharacterReplacements =
            new Dictionary<char, string>
            {
                ['Ñ'] = "N", ['ñ'] = "n",
                ['×'] = "x",
                ['–'] = "-", ['—'] = "-", ['−'] = "-", ['‑'] = "-",
                ['“'] = "\"", ['”'] = "\"",
                ['‘'] = "'", ['’'] = "'", ['´'] = "'", ['`'] = "'",
                ['·'] = "-", ['•'] = "-",
                ['º'] = "o", ['°'] = "o"
            };

        // Cálculo del dígito verificador EAN-13.
        // Se procesan los dígitos de derecha a izquierda con pesos 3,1,3,1…
        private static char CalcularDigitoEan(string digits)
        {
            // Weights start at 3 on the rightmost digit and alternate. The input is expected to be
            // ASCII digits, since each character is turned into a number by subtracting '0' with
            // no check.
            int sum = 0;
            bool pesoTres = true;
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                int d = digits[i] - '0';
                sum += pesoTres ? d * 3 : d;
                pesoTres = !pesoTres;
            }
            // The outer modulo turns a sum that is already a multiple of 10 into 0 rather than 10.
            // For "123456789012" the weighted sum is 92, so check = (10 − 2) % 10 = 8, giving
            // 1234567890128.
            int check = (10 - sum % 10) % 10;
            return (char)('0' + check);
        }

        /// <summary>
        /// Descripción de los caracteres admitidos por el barcode. Se usa
        /// tanto para secuencias normalizables como para entradas totalmente
        /// inválidas.
        /// </summary>
        private const string AllowedCharactersDescription =
            "ASCII imprimible (espacio, números 0-9, letras A-Z y a-z y símbolos básicos !\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~)";

        /// <summary>
        /// Returns the displayable barcode and, through the out parameters, the same PNG as base64
        /// and the code that was actually encoded. normalizedCode comes back blank when nothing
        /// usable is left, and the layouts test that to print a placeholder text instead of the
        /// code.
        /// </summary>
        public static ImageSource GenerateBarcodeImage(
            string code,
            double targetWidth,
            double targetHeight,
            out string base64,
            out string normalizedCode)
        {
            // The raw input is kept because normalization can empty the string, and the fallback
            // has to work from what the user typed.
            var originalInput = code ?? string.Empty;

            code = NormalizeBarcodeContent(code, out var normalizationMessage);
            normalizedCode = code;

            // The fallback applies only when normalization wiped out input that was not blank.
            // Blank input goes straight to the transparent image.
            if (string.IsNullOrWhiteSpace(normalizedCode) && !string.IsNullOrWhiteSpace(originalInput))
            {
                var fallback = BuildFallbackCode(originalInput);
                if (!string.IsNullOrWhiteSpace(fallback))
                {
                    normalizedCode = fallback;
                    code = fallback;
                    // A message produced by normalization takes priority, since it already lists
                    // the exact replaced and removed characters. The generic text covers the case
                    // where none was produced.
                    if (normalizationMessage == null)
                    {
                        normalizationMessage =
                            "El código de barras incluía caracteres no válidos. Se recuperó el valor " +
                            "alfanumérico disponible para evitar una etiqueta vacía.";
                    }
                }
            }

            // Solo avisamos la primera vez que vemos un código malformado para
            // evitar el spam al generar múltiples etiquetas seguidas. Se resetea
            // cuando la app se reinicia, así el usuario sigue recibiendo la
            // advertencia en cada sesión (la idea es que sea notoria, no silenciosa).
            if (!string.IsNullOrWhiteSpace(normalizationMessage) &&
                Interlocked.CompareExchange(ref _invalidCharacterWarningShown, 1, 0) == 0)
            {
                // The flag is set before the box is shown, so later calls, including concurrent
                // ones, skip the dialog for the rest of the process even if the user never closes
                // it.
                CustomMessageBox.ShowInfo(normalizationMessage, "Código de barras corregido");
            }

            // With nothing to encode, the transparent PNG becomes both the returned image and the
            // base64, and normalizedCode stays blank.
            if (string.IsNullOrWhiteSpace(code))
            {
                base64 = Convert.ToBase64String(TransparentPngBytes);
                return CreateBitmapImage(TransparentPngBytes);
            }

            // Every label is encoded as Code 128, which is why normalization reduces input to the
            // ASCII range.
            var normalizedFormat = BarcodeFormat.CODE_128;

            normalizedCode = code;

            // Targets arrive in device-independent units. Non-positive or non-finite values become
            // 1, and anything above 1920 is cut to 1920.
            double safeTargetWidth = NormalizeTargetDimension(targetWidth);
            double safeTargetHeight = NormalizeTargetDimension(targetHeight);

            // The bitmap is rendered at three times the printer DPI setting, clamped to 96–2400,
            // with 203 as the default. For example, 203 gives 609. The multiplication is done in
            // long so a huge setting cannot overflow before the clamp.
            int dpiSetting = Settings.Default.BarcodeDpi;
            if (dpiSetting <= 0) dpiSetting = 203;
            int renderDpi = (int)Math.Clamp(dpiSetting * 3L, 96, 2400);

            // At 609 dpi, a 272.13×59.53 unit target becomes round(272.13/96×609) = 1726 by
            // round(59.53/96×609) = 378 pixels. That is 652,428 pixels, under the area cap, so
            // LimitPixelArea leaves it unchanged.
            int widthPx = CalculatePixelDimension(safeTargetWidth, renderDpi, MaxBarcodePreviewWidthPx);
            int heightPx = CalculatePixelDimension(safeTargetHeight, renderDpi, MaxBarcodePreviewHeightPx);
            LimitPixelArea(ref widthPx, ref heightPx);

            // Margin 0 drops ZXing's quiet zone, and PureBarcode keeps human-readable digits out
            // of the bitmap. The layouts print the code as a separate TextBlock.
            var writer = new BarcodeWriterPixelData
            {
                Format = normalizedFormat,
                Options = new EncodingOptions
                {
                    Width = widthPx,
                    Height = heightPx,
                    Margin = 0,
                    PureBarcode = true
                }
            };

            // A null result means the writer could not encode the text, and the transparent PNG is
            // used in its place.
            PixelData? rawResult;
            try
            {
                // ZXing reports content it cannot encode with ArgumentException. This can happen
                // when the fallback kept non-ASCII letters such as other scripts.
                rawResult = writer.Write(code);
            }
            catch (ArgumentException)
            {
                // The second attempt runs with the format set again. If it also throws, the
                // failure is logged and reported, and rawResult stays null.
                writer.Format = BarcodeFormat.CODE_128;
                try
                {
                    rawResult = writer.Write(code);
                }
                catch (ArgumentException retryEx)
                {
                    NotifyEncoderFailure(retryEx);
                    rawResult = null;
                }
            }
            // CreatePngBytes has its own catch that returns the transparent PNG, so this line
            // cannot throw from encoding.
            var barcodeImageBytes = rawResult != null ? CreatePngBytes(rawResult) : TransparentPngBytes;

            // The base64 is taken from the same bytes the BitmapImage is decoded from, so
            // Image.Tag and the visible image carry identical PNG data.
            base64 = Convert.ToBase64String(barcodeImageBytes);
            return CreateBitmapImage(barcodeImageBytes);
        }

        // Indica si la advertencia de carácter inválido ya se le mostró al
        // usuario en esta sesión. Evita spamear modales al generar cientos de
        // etiquetas con un código malformado.
        private static int _invalidCharacterWarningShown;

        /// <summary>
        /// Cuando la secuencia viene totalmente inválida devolvemos los
        /// caracteres alfanuméricos encontrados; si no hay, dejamos el valor
        /// original recortado para que el llamador decida qué hacer.
        /// </summary>
        private static string BuildFallbackCode(string rawInput)
        {
            // Called only after normalization left nothing. Letters and digits of any script are
            // kept. Input without any, such as "€€", comes back trimmed but unchanged, which means
            // the result may hold characters Code 128 cannot encode.
            if (string.IsNullOrWhiteSpace(rawInput))
                return string.Empty;

            // char.IsLetterOrDigit is Unicode-aware. "№ 12" keeps "12", and non-Latin letters
            // survive as they are.
            var onlyAlphanumeric = new string(
                rawInput.Where(char.IsLetterOrDigit).ToArray());
            if (!string.IsNullOrWhiteSpace(onlyAlphanumeric))
                return onlyAlphanumeric;

            return rawInput.Trim();
        }

        /// <summary>
        /// Used for label millimetres and template image sizes. Zero, negative, NaN and infinite
        /// values take the fallback, raised to at least 1, while valid values pass through with no
        /// upper limit; the callers apply their own caps.
        /// </summary>
        private static double SanitizeDimension(double value, double fallback)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            {
                return Math.Max(1, fallback);
            }

            return value;
        }

        /// <summary>
        /// Non-finite input takes the fallback first. If the result is still non-finite or not
        /// positive it becomes 0.5, and the final clamp keeps it within 0.5–1024. For example, −3
        /// gives 0.5, 2000 gives 1024, and NaN with the default fallback gives 10.
        /// </summary>
        private static double SanitizeFontSize(double value, double fallback = 10)
        {
            if (!double.IsFinite(value))
            {
                value = fallback;
            }

            if (!double.IsFinite(value) || value <= 0)
            {
                value = MinAllowedFontSize;
            }

            return Math.Clamp(value, MinAllowedFontSize, MaxAllowedFontSize);
        }

        /// <summary>
        /// Spacing becomes a top margin in units. A negative value pulls a block up over the
        /// previous one, and the clamp to −20…50 bounds both directions.
        /// </summary>
        private static double SanitizeSpacing(double value)
        {
            if (!double.IsFinite(value))
            {
                return 0;
            }

            return Math.Clamp(value, -20d, 50d);
        }

        /// <summary>
        /// Returns the Code 128-ready text and sets message only when characters were replaced or
        /// removed. Blank input returns an empty string with no message.
        /// </summary>
        private static string NormalizeBarcodeContent(string? code, out string? message)
        {
            message = null;
            if (string.IsNullOrWhiteSpace(code))
                return string.Empty;

            // Paso 1: reemplazos aprobados (tabla de equivalencias) — preservan la información
            //         semántica del original.
            // Paso 2: filtro estricto — cualquier cosa fuera de ASCII (0x20-0x7F)
            //         se elimina. Esto garantiza que el barcode siempre tenga un Code128
            //         válido y que el lector lo decodifique sin sorpresas.
            var normalized = code.Normalize(System.Text.NormalizationForm.FormKD);
            // FormKD runs before the loop, so the replacement table sees decomposed characters.
            // "é" arrives as "e" plus U+0301: the e is kept as ASCII and the combining mark is
            // listed as removed.
            var sb = new System.Text.StringBuilder(normalized.Length);
            var replaced = new List<string>();
            // A HashSet so each removed character is reported once no matter how often it appears.
            var removed = new HashSet<char>();

            foreach (var ch in normalized)
            {
                if (CharacterReplacements.TryGetValue(ch, out var replacement))
                {
                    sb.Append(replacement);
                    replaced.Add($"{DescribeChar(ch)}→\"{replacement}\"");
                }
                else if (ch is >= (char)0x20 and <= (char)0x7F)
                {
                    // ASCII: ya seguro para Code128.
                    sb.Append(ch);
                }
                else if (char.IsWhiteSpace(ch))
                {
                    // Espacios unicode raros (NBSP, EM SPACE, etc.) se colapsan a un espacio normal.
                    if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                }
                else
                {
                    // Todo lo demás: tildes sin ASCII equivalente, emoji, caracteres
                    // de control, combining marks, caracteres de otros alfabetos.
                    removed.Add(ch);
                }
            }

            // Trim removes spaces left at either end by replacements or collapsed Unicode
            // whitespace. Ordinary ASCII spaces inside the code are kept as they are, including
            // runs of several.
            var result = sb.ToString().Trim();
            // The comparison is against the original input, not the decomposed form. Input that
            // only loses outer spaces, like " 123 ", differs but reaches the end with empty lists
            // and so gets no message.
            if (result == code)
                return result; // nada que normalizar

            // Si quedó vacío, reportamos por separado porque es el caso más delicado:
            // el usuario ingresó algo y lo descartamos por completo.
            if (result.Length == 0)
            {
                // With nothing replaced or removed, only trimming happened, so there is nothing to
                // report.
                if (removed.Count == 0 && replaced.Count == 0)
                    return result;

                // Replacements are listed before removals and joined with "; ", and the Where
                // drops whichever list is empty.
                var removedDesc = string.Join(", ", removed.Select(DescribeChar));
                var replaceDesc = string.Join(", ", replaced);
                var combined = string.Join("; ",
                    new[] { replaceDesc, removedDesc }.Where(s => !string.IsNullOrEmpty(s)));

                message = string.IsNullOrEmpty(combined)
                    ? "El código de barras ingresado contiene caracteres no válidos " +
                      "y se descartó por completo. Conjunto admitido: " +
                      $"{AllowedCharactersDescription}."
                    : $"El código de barras ingresado contiene caracteres no válidos " +
                      $"({combined}) y se descartó por completo. Conjunto admitido: " +
                      $"{AllowedCharactersDescription}.";
                return result;
            }

            // For a non-empty result the message lists both groups. A change that was only
            // whitespace collapsing or trimming leaves parts empty and message null.
            var parts = new List<string>();
            if (replaced.Count > 0) parts.Add($"reemplazos: {string.Join(", ", replaced)}");
            if (removed.Count > 0) parts.Add($"removidos: {string.Join(", ", removed.Select(DescribeChar))}");

            if (parts.Count > 0)
            {
                var combined = string.Join("; ", parts);
                // The message quotes the resulting code so the user can compare it with what was
                // typed.
                message = $"Se normalizó el código de barras para evitar caracteres no compatibles " +
                          $"({combined}). Código resultante: '{result}'. " +
                          $"Conjunto admitido: {AllowedCharactersDescription}.";
            }

            return result;
        }

        /// <summary>
        /// Shows the character and its UTF-16 code unit. '€' is shown as '€' (U+20AC).
        /// </summary>
        private static string DescribeChar(char ch) =>
            $"'{ch}' (U+{(int)ch:X4})";

        /// <summary>
        /// Same invalid-value rule as SanitizeDimension, but it substitutes 1 and also applies the
        /// 20-inch ceiling. 5000 becomes 1920.
        /// </summary>
        private static double NormalizeTargetDimension(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                return 1d;

            // Cap superior para evitar intentos de asignar bitmaps de tamaño absurdo
            // cuando algún caller manda un float sucio.
            double maxDiu = MaxInchesForPreview * Dpi; // 20 pulgadas
            if (value > maxDiu)
                return maxDiu;

            return value;
        }

        /// <summary>
        /// Pixels are units ÷ 96 × render DPI, rounded and then clamped to [1, maximum]. At 609
        /// dpi, 1920 units give 12,180, which the 4096 width cap reduces.
        /// </summary>
        private static int CalculatePixelDimension(double dimensionDiu, int renderDpi, int maximum)
        {
            double pixels = (dimensionDiu / Dpi) * renderDpi;
            if (!double.IsFinite(pixels) || pixels <= 0)
            {
                return 1;
            }

            return (int)Math.Clamp(Math.Round(pixels), 1, maximum);
        }

        /// <summary>
        /// Both sides shrink by the square root of limit ÷ area, which keeps the aspect ratio.
        /// 4096×2048 has 8,388,608 pixels, so the factor is about 0.488, giving about 2000×1000 =
        /// 2,000,000.
        /// </summary>
        private static void LimitPixelArea(ref int widthPx, ref int heightPx)
        {
            long pixelArea = (long)widthPx * heightPx;
            if (pixelArea <= MaxBarcodePreviewPixelArea)
            {
                return;
            }

            double reductionFactor = Math.Sqrt(MaxBarcodePreviewPixelArea / (double)pixelArea);
            widthPx = Math.Max(1, (int)Math.Floor(widthPx * reductionFactor));
            heightPx = Math.Max(1, (int)Math.Floor(heightPx * reductionFactor));

            // Flooring can still leave the product over the limit through floating-point rounding.
            // The loop then trims one pixel at a time from the larger side, which keeps the shape
            // roughly intact.
            while ((long)widthPx * heightPx > MaxBarcodePreviewPixelArea)
            {
                if (widthPx >= heightPx)
                {
                    widthPx = Math.Max(1, widthPx - 1);
                }
                else
                {
                    heightPx = Math.Max(1, heightPx - 1);
                }
            }
        }

        /// <summary>
        /// Cuando el encoder de PNG falla, reportamos UNA sola vez por sesión. El codepath
        /// fallido devuelve un PNG transparente de último recurso para que el render de
        /// la etiqueta no explote.
        /// </summary>
        private static byte[] CreatePngBytes(PixelData raw)
        {
            // Any exception from encoding, including the argument checks and checked overflow in
            // EncodeBgraToPng, is logged and reported. The label then shows the transparent PNG
            // rather than failing.
            try
            {
                return EncodeBgraToPng(raw.Width, raw.Height, raw.Pixels);
            }
            catch (Exception ex)
            {
                NotifyEncoderFailure(ex);
                return TransparentPngBytes;
            }
        }

        /// <summary>
        /// The buffer is read as Bgra32, four bytes per pixel, in rows of width×4 with no padding.
        /// A 2×1 image therefore needs at least 8 bytes, and a shorter buffer throws before
        /// BitmapSource.Create sees it.
        /// </summary>
        private static byte[] EncodeBgraToPng(int width, int height, byte[] pixels)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (pixels is null) throw new ArgumentNullException(nameof(pixels));

            // checked turns a stride or size beyond int range into an OverflowException instead of
            // a wrapped negative length.
            int stride = checked(width * 4);
            int expected = checked(stride * height);
            if (pixels.Length < expected)
                throw new ArgumentException(
                    $"La longitud del buffer de pixeles es menor a la esperada.", nameof(pixels));

            var source = BitmapSource.Create(
                width, height,
                Dpi, Dpi,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            // Freezing makes the source read-only before it is wrapped in a BitmapFrame and
            // encoded.
            source.Freeze();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));

            using var output = new MemoryStream();
            encoder.Save(output);
            // ToArray copies the written PNG out before the using declaration disposes the stream.
            return output.ToArray();
        }

        /// <summary>
        /// Decodes PNG bytes into an image that does not depend on the stream afterwards.
        /// </summary>
        private static BitmapImage CreateBitmapImage(byte[] imageBytes)
        {
            var bitmap = new BitmapImage();
            using var stream = new MemoryStream(imageBytes, writable: false);
            bitmap.BeginInit();
            // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream at the end
            // of the method is allowed. Freeze then lets the image be used from threads other than
            // the one that created it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Every failure goes to AppLog. The CompareExchange lets only the first caller in the
        /// process send the user-facing error report.
        /// </summary>
        private static void NotifyEncoderFailure(Exception ex)
        {
            AppLog.Error("Stock", "EtiquetaCodigoBarras",
                "No se pudo generar la imagen PNG de una etiqueta de código de barras.",
                ex, "FALLA");
            if (Interlocked.CompareExchange(ref _encoderFailureReported, 1, 0) == 0)
            {
                ErrorReportHelper.ReportMessage(
                    $"Fallo al generar etiqueta de código de barras: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Arma la etiqueta de cada muestra con la plantilla dada y la mide como quedaría impresa.
        /// Sin bloques visibles no hay nada que pueda desbordarse.
        /// </summary>
        public static BarcodeWidthFit GetWidthFit(
            IEnumerable<sistemaStock.Ventanas.CustomBarcodeControl.BarcodeItemVM> samples,
            IEnumerable<sistemaStock.Ventanas.CustomBarcodeControl.BlockRowVM> blockRows,
            double widthMm,
            double heightMm,
            int dpi,
            BarcodeLabelTemplate template)
        {
            // Without a visible block row there is nothing to overflow, so the result is "no
            // overflow" with no issues.
            if (!blockRows.Any(r => r.Visible))
                return new BarcodeWidthFit(false, Array.Empty<BarcodeFitIssue>());

            // Issues from every sample are pooled, so a single sample that overflows can make the
            // whole template fail BarcodeAutoFit.Fits.
            var issues = new List<BarcodeFitIssue>();
            foreach (var item in samples)
            {
                // Each sample is built with the same BuildBarcodePanel used for real labels, so
                // the fit check measures what would print. It also runs GenerateBarcodeImage,
                // which can raise the one-time normalization dialog.
                var barcode = new CustomBarcode(item.Code ?? string.Empty, item.Articulo, item.Price, item.VentaPorPeso);
                var panel = BuildBarcodePanel(barcode, template, widthMm, heightMm,
                    item.Iva, item.Dato, item.UnidadMedida, item.Talle, item.Color, item.Marca);
                issues.AddRange(BarcodeFitChecker.Evaluate(panel, template, dpi));
            }

            // The first argument is true when the pooled issues do not fit.
            return new BarcodeWidthFit(!BarcodeAutoFit.Fits(issues), issues);
        }

        /// <summary>
        /// Builds the visual barcode label panel, dispatching to the layout corresponding to the
        /// template model type.
        /// </summary>
        public static Border BuildBarcodePanel(
            CustomBarcode m,
            BarcodeLabelTemplate tpl,
            double labelWidth,
            double labelHeight,
            decimal iva,
            string? dato,
            string? unidadMedida,
            string? talle,
            string? color,
            string? marca = null)
        {
            // PrecioGrande is tested before Indumentaria, and any other model falls through to
            // Clásica. The PrecioGrande layout takes no talle argument.
            if (BarcodeLabelLayouts.EsPrecioGrande(tpl.Modelo))
                return BuildPrecioGrandePanel(m, tpl, labelWidth, labelHeight, iva, dato, unidadMedida, color, marca);
            if (BarcodeLabelLayouts.EsIndumentaria(tpl.Modelo))
                return BuildIndumentariaPanel(m, tpl, labelWidth, labelHeight, iva, dato, unidadMedida, talle, color, marca);
            return BuildClasicaPanel(m, tpl, labelWidth, labelHeight, iva, dato, unidadMedida, talle, color, marca);
        }

        /// <summary>
        /// Clásica layout: content column with an optional vertical talle aside on the right.
        /// </summary>
        private static Border BuildClasicaPanel(
            CustomBarcode m,
            BarcodeLabelTemplate tpl,
            double labelWidth,
            double labelHeight,
            decimal iva,
            string? dato,
            string? unidadMedida,
            string? talle,
            string? color,
            string? marca)
        {
            // 508 mm is 20 × 25.4, the same 20-inch ceiling NormalizeTargetDimension applies to
            // barcode targets.
            const double absMaxMm = 508.0;
            double wMm = Math.Min(SanitizeDimension(labelWidth, BaseLabelWidth), absMaxMm);
            double hMm = Math.Min(SanitizeDimension(labelHeight, BaseLabelHeight), absMaxMm);

            // The smaller axis ratio drives font scaling, so a wide but short label scales its
            // text by height.
            double scaleX = wMm / BaseLabelWidth;
            double scaleY = hMm / BaseLabelHeight;
            double scale = Math.Min(scaleX, scaleY);

            // This guard only matters if the sanitized sizes were to produce a non-finite or zero
            // ratio. In that case the template fonts are used unscaled.
            if (!double.IsFinite(scale) || scale <= 0)
            {
                scale = 1.0;
            }

            // The label is laid out in units. For 80×50 mm that is 302.36×188.98, padded by 15.12
            // horizontally and 9.45 vertically.
            double width = MmToDiu(wMm);
            double height = MmToDiu(hMm);
            double paddingHorizontal = width * DefaultPaddingFraction;
            double paddingVertical = height * DefaultPaddingFraction;
            double paddingLeft = paddingHorizontal;
            double paddingTop = paddingVertical;
            double paddingRight = paddingHorizontal;
            double paddingBottom = paddingVertical;

            // Inner content size after padding. For the 80×50 mm example that is 272.13×170.08
            // units.
            double innerWidth = width - paddingLeft - paddingRight;
            double innerHeight = height - paddingTop - paddingBottom;

            // All content margins are zero, so contentInnerWidth equals contentAreaWidth and
            // contentInnerHeight equals innerHeight.
            double contentMarginLeft = 0;
            double contentMarginTop = 0;
            double contentMarginRight = 0;
            double contentMarginBottom = 0;

            string talleTextValue = (talle ?? string.Empty).Trim();
            string colorTextValue = (color ?? string.Empty).Trim();
            string marcaTextValue = (marca ?? string.Empty).Trim();
            // The vertical talle aside appears only when the template shows talle and the value is
            // not blank after trimming.
            bool showVerticalTalle = tpl.ShowTalle && !string.IsNullOrWhiteSpace(talleTextValue);

            // The divisor comes from settings, with 3 as the default for zero or negative values.
            // With 272.13 units of inner width the aside takes 90.71 and the content keeps 181.42;
            // without a talle the aside is 0.
            int talleDivisor = Settings.Default.BarcodeTalleDivisor > 0 ? Settings.Default.BarcodeTalleDivisor : 3;
            double talleAsideWidth = showVerticalTalle ? innerWidth / talleDivisor : 0;
            double contentAreaWidth = innerWidth - talleAsideWidth;
            double contentInnerWidth = Math.Max(0, contentAreaWidth - (contentMarginLeft + contentMarginRight));
            double contentInnerHeight = Math.Max(0, innerHeight - (contentMarginTop + contentMarginBottom));

            // When talle is enabled but empty, the barcode spans the full content width and
            // ignores ImageWidth. Otherwise ImageWidth is capped at the content width, and invalid
            // values fall back to that width.
            double barcodeWidth = tpl.ShowTalle && !showVerticalTalle
                ? contentInnerWidth
                : Math.Min(SanitizeDimension(tpl.ImageWidth, contentInnerWidth), contentInnerWidth);
            // An invalid ImageHeight falls back to 35% of the content height, and any value is
            // capped at the full content height.
            double barcodeHeight = Math.Min(SanitizeDimension(tpl.ImageHeight, contentInnerHeight * 0.35), contentInnerHeight);

            // barcodeWidth never exceeds contentInnerWidth, so text width effectively equals the
            // content width, with a floor of 1.
            double textW = Math.Max(1, Math.Max(barcodeWidth, contentInnerWidth));

            // The stack is sized to the content column of the grid built below, so it sits next to
            // the talle aside.
            var sp = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(contentMarginLeft, contentMarginTop, contentMarginRight, contentMarginBottom), Width = contentAreaWidth, Height = innerHeight };

            // The barcode bitmap is rendered for the same width and height the Image is given.
            var imgSource = GenerateBarcodeImage(m.Code, barcodeWidth, barcodeHeight, out var base64, out var normalizedCode);
            // A blank normalized code means the transparent PNG was returned. The code line then
            // shows a placeholder text instead of digits.
            bool hasImage = !string.IsNullOrWhiteSpace(normalizedCode);
            var img = new Image
            {
                Source = imgSource,
                Width = barcodeWidth,
                Height = barcodeHeight,
                HorizontalAlignment = HorizontalAlignment.Left,
                Stretch = Stretch.Fill,
                Tag = base64
            };
            // Stretch.Fill can resample the bitmap, and nearest-neighbour sampling keeps bar edges
            // hard instead of blurring them.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);

            // Settings decide between the "USD" prefix and "$". Items sold by weight get a " /kg"
            // suffix on every price line.
            var symbol = CurrencyFormatter.IsUsdCurrency(Settings.Default.MonedaId) ? "USD" : "$";
            string priceSuffix = m.VentaPorPeso ? " /kg" : string.Empty;
            // Strips VAT from the final price. A price of 121 with iva 21 gives 121 / 1.21 =
            // 100.00, while iva 0 or less leaves the price as it is.
            decimal precioSinImpuestos = iva > 0
                ? Math.Round(m.Price / (1 + iva / 100m), 2)
                : m.Price;
            // With DigitosEspaciados on, "7790" is printed as "7 7 9 0". The spacing affects only
            // the text; the bars encode the code without spaces.
            string codigoTexto = hasImage
                ? (tpl.DigitosEspaciados ? string.Join(" ", normalizedCode.ToCharArray()) : normalizedCode)
                : "Código de barras no disponible";
            string articleText = m.Name;


            // Emits one block kind. Every kind except CodigoBarras is gated by its template flag,
            // and CodigoBarras adds the image followed by its text line. Talle is not handled here
            // because Clásica shows it as the aside, and kinds missing from the switch are
            // skipped.
            void emitBlock(BarcodeBlockKind kind)
            {
                switch (kind)
                {
                    case BarcodeBlockKind.Marca:
                        if (tpl.ShowMarca && !string.IsNullOrWhiteSpace(marcaTextValue))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Marca, marcaTextValue, tpl.MarcaFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Articulo:
                        // Unlike the other two layouts, Clásica adds the name block even when the
                        // name is blank, as long as ShowName is set.
                        if (tpl.ShowName)
                            sp.Children.Add(BlockText(BarcodeBlockKind.Articulo, articleText, tpl.NameFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Color:
                        if (tpl.ShowColor && !string.IsNullOrWhiteSpace(colorTextValue))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Color, colorTextValue, tpl.ColorFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Precio:
                        if (tpl.ShowPrice)
                            sp.Children.Add(BlockText(BarcodeBlockKind.Precio, $"{symbol} {FormatPrice(m.Price)}{priceSuffix}", tpl.PriceFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.CodigoBarras:
                        sp.Children.Add(img);
                        // Code text is bounded by the same width as the other lines and wraps
                        // inside it.
                        sp.Children.Add(BlockText(BarcodeBlockKind.CodigoBarras, codigoTexto, tpl.CodeFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Impuestos:
                        // The tax-free line follows ShowPrice, so hiding the price also hides this
                        // line and the unit-price line.
                        if (tpl.ShowPrice)
                            sp.Children.Add(BlockText(BarcodeBlockKind.Impuestos, $"Precio sin impuestos nac.: {symbol} {FormatPrice(precioSinImpuestos)}{priceSuffix}", tpl.DetailsFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.PrecioUnidad:
                        if (tpl.ShowPrice)
                        {
                            // A null result, when quantity or unit is missing or unusable, omits
                            // the unit-price block entirely.
                            var pu = CalcularPrecioUnidad(symbol, m.Price, dato, unidadMedida);
                            if (pu != null)
                                sp.Children.Add(BlockText(BarcodeBlockKind.PrecioUnidad, pu, tpl.DetailsFontSize * scale, tpl, textW, scale));
                        }
                        break;
                }
            }


            // Clásica: el color aparece pegado al nombre del artículo.
            if (tpl.ShowColor && !string.IsNullOrWhiteSpace(colorTextValue))
            {
                // emitBlock reads articleText when it runs, not when it was declared. This
                // assignment must therefore stay before the loop below for the color to appear in
                // the name. If the ordering also contains Color, the color is added a second time
                // as its own block.
                articleText = string.IsNullOrWhiteSpace(articleText) ? colorTextValue : $"{articleText} {colorTextValue}";
            }

            // The fallback order is used only when the template stores none. It contains no Marca
            // or Color entries, so those blocks appear only through a stored order.
            var orden = tpl.OrdenBloques.Count > 0 ? tpl.OrdenBloques :
                new List<BarcodeBlockKind> { BarcodeBlockKind.Precio, BarcodeBlockKind.CodigoBarras, BarcodeBlockKind.Articulo, BarcodeBlockKind.Impuestos, BarcodeBlockKind.PrecioUnidad };
            foreach (var kind in orden) emitBlock(kind);

            // Fit-to-label compensation: scale down the text blocks if the composed stack overflows the label's available width/height 
            sp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measuring with unlimited space gives the stack's desired size, which is then
            // compared with the space the label allows.
            var actualSize = sp.DesiredSize;

            // Zero or non-finite sizes would make the ratios meaningless, so the shrink step is
            // skipped for them.
            if (actualSize.Width > 0 && actualSize.Height > 0 && double.IsFinite(actualSize.Width) && double.IsFinite(actualSize.Height))
            {
                double fitScaleX = contentAreaWidth / actualSize.Width;
                double fitScaleY = innerHeight / actualSize.Height;
                // The tighter axis wins. Against 181×170 units, a measured 200×250 gives factors
                // of 0.905 and 0.68, and 0.68 is used.
                double renderScale = Math.Min(fitScaleX, fitScaleY);

                if (double.IsFinite(renderScale) && renderScale > 0 && renderScale < 1.0)
                {
                    // Only direct TextBlock children shrink, and the barcode Image keeps its size.
                    // Fonts go through SanitizeFontSize and cannot go below 0.5, and vertical
                    // margins scale with them.
                    foreach (var child in sp.Children.OfType<TextBlock>())
                    {
                        child.FontSize = SanitizeFontSize(child.FontSize * renderScale, child.FontSize);
                        var margin = child.Margin;
                        child.Margin = new Thickness(margin.Left, margin.Top * renderScale, margin.Right, margin.Bottom * renderScale);
                    }
                    // The stack is measured again so its DesiredSize reflects the smaller fonts.
                    sp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                }
            }

            // Talle vertical derecho 
            var innerPanel = new Grid
            {
                Width = innerWidth,
                Height = innerHeight,
                Background = Brushes.White
            };
            // The grid has two fixed columns, content and aside. When there is no talle the second
            // column is 0 wide.
            innerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(contentAreaWidth) });
            innerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(talleAsideWidth) });

            Grid.SetColumn(sp, 0);
            innerPanel.Children.Add(sp);

            // The aside is a black band filling the full inner height. Its white text sits in a
            // uniform Viewbox, so the talle grows or shrinks to fit the band.
            if (showVerticalTalle)
            {
                var talleBorder = new Border
                {
                    Background = Brushes.Black,
                    Width = talleAsideWidth,
                    Height = innerHeight
                };

                var talleTextBlock = new TextBlock
                {
                    Text = talleTextValue,
                    Foreground = Brushes.White,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ApplyTypeface(talleTextBlock, tpl);

                var viewbox = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    Child = talleTextBlock
                };

                // The font size is set to the inner height (24 if that is not finite) and clamped
                // to at most 1024. The Viewbox then scales it down, for example from 170 to
                // whatever fits a 90.71-unit-wide band.
                talleTextBlock.FontSize = SanitizeFontSize(innerHeight, 24);

                talleBorder.Child = viewbox;

                Grid.SetColumn(talleBorder, 1);
                innerPanel.Children.Add(talleBorder);
            }

            // Outer size equals the inner size plus the padding on both sides, so the child grid
            // fills the border exactly.
            var border = new Border
            {
                Width = width,
                Height = height,
                Padding = new Thickness(paddingLeft, paddingTop, paddingRight, paddingBottom),
                Background = Brushes.White
            };
            border.Child = innerPanel;

            return border;
        }

        /// <summary>
        /// Indumentaria layout: single centered column with optional name above code/prices.
        /// </summary>
        private static Border BuildIndumentariaPanel(
            CustomBarcode m,
            BarcodeLabelTemplate tpl,
            double labelWidth,
            double labelHeight,
            decimal iva,
            string? dato,
            string? unidadMedida,
            string? talle,
            string? color,
            string? marca)
        {
            // Same millimetre sanitizing, 508 mm ceiling and font scale as Clásica. Here the inner
            // size also has a floor of 1 unit.
            const double absMaxMm = 508.0;
            double wMm = Math.Min(SanitizeDimension(labelWidth, BaseLabelWidth), absMaxMm);
            double hMm = Math.Min(SanitizeDimension(labelHeight, BaseLabelHeight), absMaxMm);
            double scale = Math.Min(wMm / BaseLabelWidth, hMm / BaseLabelHeight);
            if (!double.IsFinite(scale) || scale <= 0) scale = 1.0;

            double width = MmToDiu(wMm);
            double height = MmToDiu(hMm);
            double paddingX = width * DefaultPaddingFraction;
            double paddingY = height * DefaultPaddingFraction;
            double innerWidth = Math.Max(1, width - (paddingX * 2));
            double innerHeight = Math.Max(1, height - (paddingY * 2));
            string talleTextValue = (talle ?? string.Empty).Trim();
            string colorTextValue = (color ?? string.Empty).Trim();
            string marcaTextValue = (marca ?? string.Empty).Trim();

            // Indumentaria: full-width barcode.
            double barcodeW = Math.Max(1, innerWidth);
            // The bars span the full inner width, while height follows ImageHeight capped at the
            // inner height, or 35% of it when ImageHeight is invalid.
            double barcodeH = Math.Min(SanitizeDimension(tpl.ImageHeight, innerHeight * 0.35), innerHeight);

            double textW = Math.Max(1, innerWidth);

            // A single column with no aside: talle becomes an inline block in the ordering.
            var sp = new StackPanel { Orientation = Orientation.Vertical, Width = innerWidth, Height = innerHeight };

            // Local helper for the Talle block:
            void emitTalle()
            {
                // Talle is skipped when disabled or blank. The "Simple" style, matched
                // case-insensitively, gives a plain centered line, and any other style gives a
                // bordered box. At scale 1.25 the box has a 2.5 border, a 5 radius and 7.5/2.5
                // padding, and the border never drops below 1.
                if (!tpl.ShowTalle || string.IsNullOrWhiteSpace(talleTextValue)) return;
                if (string.Equals(tpl.TalleEstilo, "Simple", StringComparison.OrdinalIgnoreCase))
                {
                    var simple = BlockText(BarcodeBlockKind.Talle, talleTextValue, tpl.TalleFontSize * scale, tpl, textW, scale);
                    simple.TextAlignment = TextAlignment.Center;
                    sp.Children.Add(simple);
                    return;
                }
                var box = new Border
                {
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(Math.Max(1, 2 * scale)),
                    CornerRadius = new CornerRadius(4 * scale),
                    Padding = new Thickness(6 * scale, 2 * scale, 6 * scale, 2 * scale),
                    Margin = new Thickness(0, SanitizeSpacing(tpl.Spacing * scale), 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = Brushes.White
                };
                // Built directly rather than through BlockText, so the TextBlock has no fixed
                // width and the centered box fits its text. Case and bold still come from the
                // template's Talle format, and a non-finite font falls back to 24.
                var tb = new TextBlock
                {
                    Text = tpl.ApplyCase(BarcodeBlockKind.Talle, talleTextValue),
                    FontSize = SanitizeFontSize(tpl.TalleFontSize * scale, 24),
                    FontWeight = tpl.FormatOf(BarcodeBlockKind.Talle).Bold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ApplyTypeface(tb, tpl);
                box.Child = tb;
                sp.Children.Add(box);
            }

            // The image is left-aligned only when the template text alignment is Left, and
            // centered otherwise.
            var imgSource = GenerateBarcodeImage(m.Code, barcodeW, barcodeH, out var base64, out var normalizedCode);
            bool hasImage = !string.IsNullOrWhiteSpace(normalizedCode);
            var img = new Image
            {
                Source = imgSource,
                Width = barcodeW,
                Height = barcodeH,
                HorizontalAlignment = tpl.TextAlignment == TextAlignment.Left ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                Stretch = Stretch.Fill,
                Tag = base64
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);

            var symbol = CurrencyFormatter.IsUsdCurrency(Settings.Default.MonedaId) ? "USD" : "$";
            string priceSuffix = m.VentaPorPeso ? " /kg" : string.Empty;
            decimal precioSinImpuestos = iva > 0 ? Math.Round(m.Price / (1 + iva / 100m), 2) : m.Price;
            // Unlike Clásica, the code text here is printed without digit spacing.
            string codigoTexto = hasImage ? normalizedCode! : "Código de barras no disponible";

            // Indumentaria block order follows the template. When no persisted Orden is
            // provided, fall back to the visible blocks of the default Indumentaria layout.
            var ordenIndumentaria = tpl.OrdenBloques.Count > 0
                ? tpl.OrdenBloques
                : BarcodeLabelLayouts.DefaultIndumentaria()
                    .Where(b => b.Visible)
                    .Select(b => b.Kind)
                    .ToList();

            // Kinds outside this switch fall to default and add nothing.
            foreach (var kind in ordenIndumentaria)
            {
                switch (kind)
                {
                    case BarcodeBlockKind.Marca:
                        if (tpl.ShowMarca && !string.IsNullOrWhiteSpace(marcaTextValue))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Marca, marcaTextValue, tpl.MarcaFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Articulo:
                        // The name block also requires a non-blank name, so an empty article name
                        // leaves no gap line.
                        if (tpl.ShowName && !string.IsNullOrWhiteSpace(m.Name))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Articulo, m.Name, tpl.NameFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Color:
                        if (tpl.ShowColor && !string.IsNullOrWhiteSpace(colorTextValue))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Color, colorTextValue, tpl.ColorFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Talle:
                        emitTalle();
                        break;
                    case BarcodeBlockKind.Precio:
                        if (tpl.ShowPrice)
                            sp.Children.Add(BlockText(BarcodeBlockKind.Precio, $"{symbol} {FormatPrice(m.Price)}{priceSuffix}", tpl.PriceFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.CodigoBarras:
                        sp.Children.Add(img);
                        sp.Children.Add(BlockText(BarcodeBlockKind.CodigoBarras, codigoTexto, tpl.CodeFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Impuestos:
                        if (tpl.ShowPrice)
                            sp.Children.Add(BlockText(BarcodeBlockKind.Impuestos, $"Precio sin impuestos nac.: {symbol} {FormatPrice(precioSinImpuestos)}{priceSuffix}", tpl.DetailsFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.PrecioUnidad:
                        if (tpl.ShowPrice)
                        {
                            var pu = CalcularPrecioUnidad(symbol, m.Price, dato, unidadMedida);
                            if (pu != null)
                                sp.Children.Add(BlockText(BarcodeBlockKind.PrecioUnidad, pu, tpl.DetailsFontSize * scale, tpl, textW, scale));
                        }
                        break;
                    default:
                        break;
                }
            }

            // Fit-to-label compensation: scale down the text blocks if the composed stack overflows the label's available width/height 
            sp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var actualSize = sp.DesiredSize;

            if (actualSize.Width > 0 && actualSize.Height > 0 && double.IsFinite(actualSize.Width) && double.IsFinite(actualSize.Height))
            {
                // Same fit rule as Clásica, but the stack fills the whole inner area, so both
                // ratios use the inner size.
                double scaleX = innerWidth / actualSize.Width;
                double scaleY = innerHeight / actualSize.Height;
                double renderScale = Math.Min(scaleX, scaleY);

                if (double.IsFinite(renderScale) && renderScale > 0 && renderScale < 1.0)
                {
                    foreach (var child in sp.Children.OfType<TextBlock>())
                    {
                        child.FontSize = SanitizeFontSize(child.FontSize * renderScale, child.FontSize);
                        var margin = child.Margin;
                        child.Margin = new Thickness(margin.Left, margin.Top * renderScale, margin.Right, margin.Bottom * renderScale);
                    }
                    // Scale FontSize on blocks stored as a Border's Child (e.g. the boxed Talle)
                    foreach (var child in sp.Children.OfType<Border>())
                    {
                        if (child.Child is TextBlock tbi)
                            tbi.FontSize = SanitizeFontSize(tbi.FontSize * renderScale, tbi.FontSize);
                        var m2 = child.Margin;
                        child.Margin = new Thickness(m2.Left, m2.Top * renderScale, m2.Right, m2.Bottom * renderScale);
                    }
                    sp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                }
            }

            // The stack goes straight into the padded border. Its size equals the inner size, so
            // the content fills the border.
            var border = new Border
            {
                Width = width,
                Height = height,
                Padding = new Thickness(paddingX, paddingY, paddingX, paddingY),
                Background = Brushes.White,
                Child = sp
            };
            return border;
        }

        /// <summary>
        /// PrecioGrande layout: poster-style label with the price on a black band.
        /// </summary>
        private static Border BuildPrecioGrandePanel(
            CustomBarcode m,
            BarcodeLabelTemplate tpl,
            double labelWidth,
            double labelHeight,
            decimal iva,
            string? dato,
            string? unidadMedida,
            string? color,
            string? marca)
        {
            // Same millimetre sanitizing and font scale as the other layouts, with a 1-unit floor
            // on the inner size.
            const double absMaxMm = 508.0;
            double wMm = Math.Min(SanitizeDimension(labelWidth, BaseLabelWidth), absMaxMm);
            double hMm = Math.Min(SanitizeDimension(labelHeight, BaseLabelHeight), absMaxMm);
            double scale = Math.Min(wMm / BaseLabelWidth, hMm / BaseLabelHeight);
            if (!double.IsFinite(scale) || scale <= 0) scale = 1.0;

            double width = MmToDiu(wMm);
            double height = MmToDiu(hMm);
            double paddingX = width * DefaultPaddingFraction;
            double paddingY = height * DefaultPaddingFraction;
            double innerWidth = Math.Max(1, width - (paddingX * 2));
            double innerHeight = Math.Max(1, height - (paddingY * 2));
            string colorTextValue = (color ?? string.Empty).Trim();
            string marcaTextValue = (marca ?? string.Empty).Trim();

            // PrecioGrande respects the template's configured image width instead of stretching
            // the code to fill the full inner width.
            double barcodeW = Math.Min(SanitizeDimension(tpl.ImageWidth, innerWidth), innerWidth);
            // Unlike Indumentaria, width follows ImageWidth, falling back to the inner width and
            // capped by it. Height uses the same 35% fallback and cap.
            double barcodeH = Math.Min(SanitizeDimension(tpl.ImageHeight, innerHeight * 0.35), innerHeight);

            double textW = Math.Max(1, innerWidth);

            var sp = new StackPanel { Orientation = Orientation.Vertical, Width = innerWidth, Height = innerHeight };

            var imgSource = GenerateBarcodeImage(m.Code, barcodeW, barcodeH, out var base64, out var normalizedCode);
            bool hasImage = !string.IsNullOrWhiteSpace(normalizedCode);
            var img = new Image
            {
                Source = imgSource,
                Width = barcodeW,
                Height = barcodeH,
                HorizontalAlignment = tpl.TextAlignment == TextAlignment.Left ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                Stretch = Stretch.Fill,
                Tag = base64
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);

            var symbol = CurrencyFormatter.IsUsdCurrency(Settings.Default.MonedaId) ? "USD" : "$";
            string priceSuffix = m.VentaPorPeso ? " /kg" : string.Empty;
            decimal precioSinImpuestos = iva > 0 ? Math.Round(m.Price / (1 + iva / 100m), 2) : m.Price;
            string codigoTexto = hasImage ? normalizedCode! : "Código de barras no disponible";

            // Local helper: renders the price band at its position in the block order.
            // The band and its inner Viewbox are kept so the band can grow afterwards.
            Border? banda = null;
            // Kept outside the helper so the growth step after measuring can find the band. If
            // Precio appears twice in the ordering, these refer to the last band created.
            Viewbox? bandaViewbox = null;
            // The price TextBlock loses its fixed width and wrapping so it measures to its own
            // text. The DownOnly Viewbox then shrinks it to the band width without enlarging it,
            // and the band uses the template spacing as its top margin.
            void emitPriceBand()
            {
                var bandaPrecio = BlockText(BarcodeBlockKind.Precio,
                    $"{symbol} {FormatPrice(m.Price)}{priceSuffix}",
                    tpl.PriceFontSize * scale, tpl, textW, scale);
                bandaPrecio.Width = double.NaN;
                bandaPrecio.Margin = new Thickness(0);
                bandaPrecio.TextWrapping = TextWrapping.NoWrap;
                bandaPrecio.TextAlignment = TextAlignment.Center;
                bandaPrecio.Foreground = Brushes.White;
                bandaViewbox = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = bandaPrecio };
                banda = new Border
                {
                    Background = Brushes.Black,
                    Width = textW,
                    Padding = new Thickness(4 * scale, 2 * scale, 4 * scale, 2 * scale),
                    Margin = new Thickness(0, SanitizeSpacing(tpl.Spacing * scale), 0, 0),
                    Child = bandaViewbox
                };
                sp.Children.Add(banda);
            }

            // PrecioGrande block order follows the template, so moving the Precio block in the
            // designer also moves the band. When no persisted Orden is provided, fall back to
            // the visible blocks of the default PrecioGrande layout.
            var ordenPosterVisual = tpl.OrdenBloques.Count > 0
                ? tpl.OrdenBloques
                : BarcodeLabelLayouts.DefaultPrecioGrande()
                    .Where(b => b.Visible)
                    .Select(b => b.Kind)
                    .ToList();

            // The stored order decides where the band sits. Kinds outside the switch, including
            // Talle, add nothing in this layout.
            foreach (var kind in ordenPosterVisual)
            {
                switch (kind)
                {
                    case BarcodeBlockKind.Marca:
                        if (tpl.ShowMarca && !string.IsNullOrWhiteSpace(marcaTextValue))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Marca, marcaTextValue, tpl.MarcaFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Articulo:
                        if (tpl.ShowName && !string.IsNullOrWhiteSpace(m.Name))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Articulo, m.Name, tpl.NameFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Color:
                        if (tpl.ShowColor && !string.IsNullOrWhiteSpace(colorTextValue))
                            sp.Children.Add(BlockText(BarcodeBlockKind.Color, colorTextValue, tpl.ColorFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Precio:
                        // The band exists only when ShowPrice is set, and the growth step checks
                        // for that.
                        if (tpl.ShowPrice) emitPriceBand();
                        break;
                    case BarcodeBlockKind.CodigoBarras:
                        sp.Children.Add(img);
                        sp.Children.Add(BlockText(BarcodeBlockKind.CodigoBarras, codigoTexto, tpl.CodeFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.Impuestos:
                        if (tpl.ShowPrice)
                            sp.Children.Add(BlockText(BarcodeBlockKind.Impuestos, $"Precio sin impuestos nac.: {symbol} {FormatPrice(precioSinImpuestos)}{priceSuffix}", tpl.DetailsFontSize * scale, tpl, textW, scale));
                        break;
                    case BarcodeBlockKind.PrecioUnidad:
                        if (tpl.ShowPrice)
                        {
                            var pu = CalcularPrecioUnidad(symbol, m.Price, dato, unidadMedida);
                            if (pu != null)
                                sp.Children.Add(BlockText(BarcodeBlockKind.PrecioUnidad, pu, tpl.DetailsFontSize * scale, tpl, textW, scale));
                        }
                        break;
                    default:
                        break;
                }
            }

            // Fit-to-label compensation: scale down the text blocks if the composed stack overflows the label's available width/height 
            sp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var actualSize = sp.DesiredSize;

            if (actualSize.Width > 0 && actualSize.Height > 0 && double.IsFinite(actualSize.Width) && double.IsFinite(actualSize.Height))
            {
                double scaleX = innerWidth / actualSize.Width;
                double scaleY = innerHeight / actualSize.Height;
                double renderScale = Math.Min(scaleX, scaleY);

                if (double.IsFinite(renderScale) && renderScale > 0 && renderScale < 1.0)
                {
                    foreach (var child in sp.Children.OfType<TextBlock>())
                    {
                        // Plain text lines shrink as in the other layouts. The barcode Image keeps
                        // its size.
                        child.FontSize = SanitizeFontSize(child.FontSize * renderScale, child.FontSize);
                        var margin = child.Margin;
                        child.Margin = new Thickness(margin.Left, margin.Top * renderScale, margin.Right, margin.Bottom * renderScale);
                    }
                    foreach (var child in sp.Children.OfType<Border>())
                    {
                        // The band's price sits in a Viewbox, so the inner TextBlock is reached
                        // through it to scale its font along with the band margin.
                        if (child.Child is Viewbox vb && vb.Child is TextBlock tbi)
                            tbi.FontSize = SanitizeFontSize(tbi.FontSize * renderScale, tbi.FontSize);
                        var m2 = child.Margin;
                        child.Margin = new Thickness(m2.Left, m2.Top * renderScale, m2.Right, m2.Bottom * renderScale);
                    }
                    sp.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                }
            }

            // A Precio block absent from the ordering never creates the band, so only grow the
            // band when it actually exists. On tall labels the band absorbs the remaining
            // vertical space and its price is allowed to scale up.
            if (banda != null && bandaViewbox != null && hMm >= PosterMinHeightMm)
            {
                // Leftover height is the inner height minus the children's desired heights, which
                // include their margins. With 340 units available and 200 used, 140 remain.
                var remainingHeight = innerHeight - sp.Children.Cast<UIElement>().Sum(child => child.DesiredSize.Height);
                if (double.IsFinite(remainingHeight) && remainingHeight > 1)
                {
                    // The band keeps its measured content height (desired minus margins) plus all
                    // the leftover. A band measured at 40 with a 3-unit top margin becomes 37 +
                    // 140 = 177, and switching the Viewbox to Both lets the price scale up into
                    // that height.
                    banda.Height = banda.DesiredSize.Height - banda.Margin.Top - banda.Margin.Bottom + remainingHeight;
                    bandaViewbox.StretchDirection = StretchDirection.Both;
                }
            }

            // Outer padded border with all four edge padding.
            var border = new Border
            {
                Width = width,
                Height = height,
                Padding = new Thickness(paddingX, paddingY, paddingX, paddingY),
                Background = Brushes.White,
                Child = sp
            };
            return border;
        }

        /// <summary>
        /// Common factory for label text lines: wrapping within a fixed width, a top margin equal
        /// to the scaled template spacing, and the template color with black as the default. A
        /// requested font of 0 or less collapses the line. NaN is not ≤ 0, so it stays visible at
        /// the sanitized fallback size of 10.
        /// </summary>
        private static TextBlock CreateTextBlock(string? text, double fontSize, FontWeight weight, BarcodeLabelTemplate tpl, double maxWidth, double scale)
        {
            double safeFontSize = SanitizeFontSize(fontSize);
            // The width is at least 1 unit, so a zero content width does not give a zero-width
            // TextBlock.
            double safeMaxWidth = Math.Max(1, SanitizeDimension(maxWidth, 1));
            double spacing = SanitizeSpacing(tpl.Spacing * scale);

            var tb = new TextBlock
            {
                Text = text,
                TextAlignment = tpl.TextAlignment,
                FontWeight = weight,
                TextWrapping = TextWrapping.Wrap,
                Width = safeMaxWidth,
                Foreground = tpl.Foreground ?? Brushes.Black,
                Margin = new Thickness(0, spacing, 0, 0),
                IsHitTestVisible = false,
                FontSize = safeFontSize,
                Visibility = fontSize <= 0 ? Visibility.Collapsed : Visibility.Visible
            };
            ApplyTypeface(tb, tpl);
            return tb;
        }

        /// <summary>
        /// Aplica la tipografía del template a un TextBlock, creando una FontFamily
        /// nueva desde su Source y solo si la fuente está instalada en el sistema.
        /// </summary>
        private static void ApplyTypeface(TextBlock tb, BarcodeLabelTemplate tpl)
        {
            // A fresh FontFamily is built from the template's Source and applied only if an
            // installed family has the same Source, ignoring case. Otherwise, or on any exception,
            // the TextBlock keeps the inherited font.
            if (tpl.FontFamily is { } ff)
            {
                try
                {
                    var fresh = new FontFamily(ff.Source);
                    if (Fonts.SystemFontFamilies.Any(f =>
                            string.Equals(f.Source, fresh.Source, StringComparison.OrdinalIgnoreCase)))
                    {
                        tb.FontFamily = fresh;
                    }
                }
                catch
                {
                    // Fuente inválida o no instalada — caemos al default del framework.
                }
            }
        }

        /// <summary>
        /// Creates a TextBlock for a sub-block of a block-based template, applying its per-block
        /// typography and case transform.
        /// </summary>
        private static TextBlock BlockText(BarcodeBlockKind kind, string? text, double fontSize,
            BarcodeLabelTemplate tpl, double maxWidth, double scale)
        {
            // Case transformation and bold come from the per-block format. Size, width and spacing
            // follow the common CreateTextBlock rules.
            var fmt = tpl.FormatOf(kind);
            return CreateTextBlock(tpl.ApplyCase(kind, text), fontSize, fmt.Bold ? FontWeights.Bold : FontWeights.Normal,
                tpl, maxWidth, scale);
        }
        /// <summary>
        /// Pre-validates a barcode code for the thermal printing pipeline.
        /// Normalizes disallowed characters to safe equivalents and strips any remaining non-ASCII characters.
        /// </summary>
        internal static string NormalizeBarcodeForThermal(string? code)
        {
            // Uses the same normalization and fallback as GenerateBarcodeImage, so a thermal print
            // and the on-screen preview get the same text for the same input. The message is
            // discarded and no dialog is shown here.
            var original = code ?? string.Empty;
            var normalized = NormalizeBarcodeContent(original, out _);

            // Non-blank input always yields a non-blank fallback, either its letters and digits or
            // the trimmed input.
            if (string.IsNullOrWhiteSpace(normalized) && !string.IsNullOrWhiteSpace(original))
            {
                normalized = BuildFallbackCode(original);
            }

            return normalized ?? string.Empty;
        }

        /// <summary>
        /// Calcula el precio por unidad de medida (Kg, Lt, 10 g, 10 ml) a partir de la cantidad y la unidad seleccionada.
        /// </summary>
        internal static string? CalcularPrecioUnidad(string symbol, decimal precioFinal, string? dato, string? unidad)
        {
            // Returns null unless both quantity and unit are present and the quantity parses to a
            // positive number. The caller then omits the line.
            if (string.IsNullOrWhiteSpace(dato) || string.IsNullOrWhiteSpace(unidad))
                return null;

            if (!NumberParsingHelper.TryParseDecimalFlexible(dato, out var cantidad) || cantidad <= 0)
                return null;

            // Si la unidad está en gramos o mililitros y la cantidad es <= 50, calculamos por 10g o 10ml.
            // De lo contrario, calculamos por Kg o Lt.
            decimal divisor;
            string textoUnidad;

            // ToLower uses the current culture. Unit names not listed below are printed as typed,
            // lowercased, with divisor 1.
            unidad = unidad.ToLower();
            switch (unidad)
            {
                case "g":
                    // Small packs are priced per 10 units and larger ones per kilogram or litre.
                    // 30 g for 90 gives 90 × 10 / 30 = 30 per 10 g, and 250 g for 300 gives 300 ×
                    // 1000 / 250 = 1200 per kg.
                    if (cantidad <= 50)
                    {
                        divisor = 10m;
                        textoUnidad = "10 g";
                    }
                    else
                    {
                        divisor = 1000m;
                        textoUnidad = "kg";
                    }
                    break;
                // Quantity is already in kilograms, so 2 kg for 500 gives 250 per kg.
                case "kg":
                    divisor = 1m;
                    textoUnidad = "kg";
                    break;
                case "ml":
                    if (cantidad <= 50)
                    {
                        divisor = 10m;
                        textoUnidad = "10 ml";
                    }
                    else
                    {
                        divisor = 1000m;
                        textoUnidad = "l";
                    }
                    break;
                case "l":
                case "lt":
                case "lts":
                    divisor = 1m;
                    textoUnidad = "l";
                    break;
                // Any other unit prices one unit of itself. Quantity 6 of "u" at 120 gives "Precio
                // por u: 20".
                default:
                    divisor = 1m;
                    textoUnidad = unidad;
                    break;
            }

            // The final price, not the tax-free one, is spread over the quantity.
            var precioPorUnidad = precioFinal * divisor / cantidad;
            return $"Precio por {textoUnidad}: {symbol} {FormatPrice(precioPorUnidad)}";
        }

        /// <summary>
        /// Every price line on the labels goes through this, so separators and decimals follow
        /// CurrencyFormatter.LocalCulture.
        /// </summary>
        internal static string FormatPrice(decimal value) => CurrencyFormatter.FormatNumber(value, CurrencyFormatter.LocalCulture);
    }
}
