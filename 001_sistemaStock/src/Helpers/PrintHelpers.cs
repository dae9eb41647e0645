/*
 * Rasterizes PDF pages with PDFtoImage and prints them through System.Drawing without dialogs, and
 * keeps per-printer calibration as a JSON string in the application settings. ImprimirSilencioso
 * reads the compatibility flag via LeerPerfil, renders each page to a SkiaSharp bitmap, thresholds
 * it with ToBlancoYNegro when the flag is set, and converts it with ToBitmap for the print events.
 * The calibration getters and setters all go through LeerPerfil and EscribirPerfil; the setters
 * change Settings.Default only in memory, so the caller must save settings to keep the change.
 * GenerateThermalRasterDiagnostic writes a test PDF and its raster in both modes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFtoImage;
using SkiaSharp;
using sistemaStock.Properties;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Impresión directa (sin diálogo) de los PDF generados y calibración por impresora guardada en
    /// <c>ThermalPrinterCalibrations</c>: <c>{ "Impresora": { "horizontalShiftMm": X,
    /// "verticalShiftMm": Y, "printableWidthMm": Z, "compatibilityMode": true } }</c>.
    /// </summary>
    public static class PrintHelpers
    {
        /// <summary>
        /// Render resolutions in dots per inch; ToBitmap stamps the same value on each bitmap so
        /// its physical size matches the page.
        /// </summary>
        private const int DpiTermica = 203;
        private const int DpiNormal = 300;
        /// <summary>
        /// Only the value 1, after trimming, turns the simulation on.
        /// </summary>
        private const string VariableSimulacionRaster = "PRIRATO_THERMAL_RASTER_SIMULATION";

        /// <summary>
        /// Imprime el PDF en la impresora indicada (o la predeterminada) sin mostrar diálogos.
        /// Cada página se rasteriza; en papel térmico (ancho &lt; 200 mm) la hoja toma el ancho del
        /// rollo y el alto proporcional. Con el modo de compatibilidad de la impresora la página
        /// se envía en blanco y negro puro.
        /// </summary>
        public static void ImprimirSilencioso(
            string pdfPath,
            int copiasPorArchivo = 1,
            int? anchoPapelMm = null,
            string? impresora = null,
            IReadOnlyCollection<int>? paginasSeleccionadas = null)
        {
            if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
                throw new FileNotFoundException("No se encontró el PDF a imprimir.", pdfPath);

            var bytes = File.ReadAllBytes(pdfPath);
            // Only a width strictly between 0 and 200 mm counts as a roll: 58 and 80 are thermal,
            // while 210, 0 and null are not.
            bool termica = anchoPapelMm.HasValue && anchoPapelMm.Value > 0 && anchoPapelMm.Value < 200;
            // The compatibility mode is looked up only for a named printer, so the default printer
            // never gets it.
            bool compatibilidad = !string.IsNullOrWhiteSpace(impresora) && GetThermalCompatibilityMode(impresora);
            int dpi = termica ? DpiTermica : DpiNormal;

            int totalPaginas = Conversion.GetPageCount(bytes);
            // Indices are zero-based and any outside 0..totalPaginas-1 are dropped; a null or
            // empty selection means every page. Example: a 3-page PDF with selection {1, 5} prints
            // only index 1.
            var paginas = (paginasSeleccionadas is { Count: > 0 }
                    ? paginasSeleccionadas.Where(p => p >= 0 && p < totalPaginas)
                    : Enumerable.Range(0, totalPaginas))
                .ToList();
            // No pages in the PDF, or no valid selected index: no print job is created.
            if (paginas.Count == 0) return;

            var imagenes = new List<Bitmap>();
            try
            {
                // Each Skia image is disposed as soon as it is converted, so only the Bitmaps in
                // imagenes stay alive until the finally block.
                foreach (var sk in Conversion.ToImages(bytes, paginas, options: new RenderOptions(Dpi: dpi, WithAspectRatio: true)))
                {
                    using (sk)
                    {
                        imagenes.Add(ToBitmap(compatibilidad ? ToBlancoYNegro(sk) : sk, dpi));
                    }
                }

                using var documento = new PrintDocument();
                documento.DocumentName = Path.GetFileName(pdfPath);
                documento.PrintController = new StandardPrintController();
                if (!string.IsNullOrWhiteSpace(impresora))
                    documento.PrinterSettings.PrinterName = impresora;
                // Copies is a short: 0 or negative becomes 1, and anything over 32767 is capped.
                documento.PrinterSettings.Copies = (short)Math.Clamp(copiasPorArchivo, 1, short.MaxValue);
                documento.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

                // Index of the next image, shared by both handlers: QueryPageSettings runs before
                // each PrintPage and reads it, and PrintPage draws that image and then advances
                // it.
                int indice = 0;
                documento.QueryPageSettings += (_, e) =>
                {
                    // Non-thermal pages keep the printer's default paper; the bound check avoids
                    // reading past the last image.
                    if (!termica || indice >= imagenes.Count) return;
                    var img = imagenes[indice];
                    // Centésimas de pulgada: ancho del rollo, alto proporcional a la página.
                    int ancho = (int)Math.Round(anchoPapelMm!.Value / 25.4 * 100);
                    // Example: an 80 mm roll gives 80 / 25.4 * 100 = 314.96, so 315; a 640 x 1200
                    // px image then gets 315 * 1200 / 640 = 590.6, so 591. The minimum of 1 keeps
                    // the paper size valid.
                    int alto = (int)Math.Round(ancho * (double)img.Height / img.Width);
                    e.PageSettings.PaperSize = new PaperSize("Rollo " + anchoPapelMm.Value + " mm", ancho, Math.Max(alto, 1));
                    e.PageSettings.Margins = new Margins(0, 0, 0, 0);
                };
                documento.PrintPage += (_, e) =>
                {
                    var img = imagenes[indice];
                    var area = e.PageBounds;
                    // Normal paper fits both sides of the page bounds, keeping the aspect ratio;
                    // thermal paper fits the width only, since its height was already set from the
                    // image proportion. With the page above, escala = 315 / 640 ≈ 0.49 and the
                    // image is drawn 315 by 591 hundredths of an inch.
                    double escala = Math.Min(area.Width / (double)img.Width, area.Height / (double)img.Height);
                    if (termica) escala = area.Width / (double)img.Width;
                    e.Graphics!.DrawImage(img, 0, 0, (float)(img.Width * escala), (float)(img.Height * escala));
                    indice++;
                    // The job ends after the last image is drawn.
                    e.HasMorePages = indice < imagenes.Count;
                };
                documento.Print();

                // Logged only after Print returns; an exception skips the log and reaches the
                // caller after the images are disposed.
                AppLog.Info("Impresion", "ImprimirSilencioso", "PDF enviado a la impresora.", "OK", extra: new Dictionary<string, string>
                {
                    ["Impresora"] = string.IsNullOrWhiteSpace(impresora) ? "(predeterminada)" : impresora,
                    ["Paginas"] = imagenes.Count.ToString(CultureInfo.InvariantCulture),
                    ["Copias"] = documento.PrinterSettings.Copies.ToString(CultureInfo.InvariantCulture),
                    ["AnchoPapelMm"] = anchoPapelMm?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    ["ModoCompatibilidad"] = compatibilidad ? "SI" : "NO"
                });
            }
            finally
            {
                foreach (var img in imagenes) img.Dispose();
            }
        }

        /// <summary>Corrimiento horizontal, vertical y ancho imprimible guardados para la impresora (mm).</summary>
        public static (float? HorizontalShiftMm, float? VerticalShiftMm, float? PrintableWidthMm) GetCalibrationMm(string? printerName)
        {
            // A blank name, an empty store, an unknown printer or malformed JSON all yield three
            // nulls.
            var perfil = LeerPerfil(printerName);
            if (perfil == null) return (null, null, null);
            // A printable width of 0 or below comes back as null; shifts are returned as stored,
            // including 0 or negative values.
            var anchoImprimible = perfil.Value<float?>("printableWidthMm");
            return (perfil.Value<float?>("horizontalShiftMm"),
                perfil.Value<float?>("verticalShiftMm"),
                anchoImprimible is > 0f ? anchoImprimible : null);
        }

        public static float? GetHorizontalShiftMm(string? printerName)
            => GetCalibrationMm(printerName).HorizontalShiftMm;

        /// <summary>Guarda el corrimiento horizontal; null o 0 lo quitan. No llama a Save.</summary>
        public static void SetHorizontalShiftMm(string? printerName, float? shiftMm)
            => EscribirPerfil(printerName, "horizontalShiftMm", shiftMm is null or 0f ? null : new JValue(shiftMm.Value));

        /// <summary>
        /// A printer with no profile or no compatibilityMode key reads as false.
        /// </summary>
        public static bool GetThermalCompatibilityMode(string? printerName)
            => LeerPerfil(printerName)?.Value<bool?>("compatibilityMode") ?? false;

        /// <summary>Guarda el modo de compatibilidad (raster blanco y negro); false lo quita. No llama a Save.</summary>
        public static void SetThermalCompatibilityMode(string? printerName, bool enabled)
            => EscribirPerfil(printerName, "compatibilityMode", enabled ? new JValue(true) : null);

        /// <summary>La simulación de raster térmico es una herramienta de soporte: se habilita con la variable de entorno.</summary>
        public static bool IsThermalRasterSimulationEnabled()
            => string.Equals(Environment.GetEnvironmentVariable(VariableSimulacionRaster)?.Trim(), "1", StringComparison.Ordinal);

        /// <summary>
        /// Genera en <paramref name="outputDirectory"/> una página de prueba del ancho indicado y su
        /// raster tal como sale a la impresora (normal y en modo compatibilidad). Devuelve las rutas.
        /// </summary>
        public static IReadOnlyList<string> GenerateThermalRasterDiagnostic(string outputDirectory, int? paperWidthMm, string? printerName)
        {
            // A null or non-positive width falls back to an 80 mm test page.
            Directory.CreateDirectory(outputDirectory);
            int anchoMm = paperWidthMm is > 0 ? paperWidthMm.Value : 80;
            // The vertical shift is not shown on the test page.
            var (desplazamiento, _, anchoImprimible) = GetCalibrationMm(printerName);
            // The local timestamp is shared by the three file names, so one run's PDF and PNGs
            // sort together and runs in different seconds get different names.
            string sello = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

            string pdfPath = Path.Combine(outputDirectory, $"raster-{anchoMm}mm-{sello}.pdf");
            using (var doc = new PdfSharp.Pdf.PdfDocument())
            {
                var page = doc.AddPage();
                page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(anchoMm);
                page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(60);
                using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                var font = new PdfSharp.Drawing.XFont("Arial", 8);
                double anchoPt = page.Width.Point;
                gfx.DrawRectangle(PdfSharp.Drawing.XPens.Black, 1, 1, anchoPt - 2, page.Height.Point - 2);
                gfx.DrawString($"Prueba de raster {anchoMm} mm", font, PdfSharp.Drawing.XBrushes.Black, 6, 16);
                gfx.DrawString($"Impresora: {printerName ?? "(predeterminada)"}", font, PdfSharp.Drawing.XBrushes.Black, 6, 28);
                gfx.DrawString($"Corrimiento: {desplazamiento?.ToString("0.##", CultureInfo.InvariantCulture) ?? "0"} mm · Ancho imprimible: {anchoImprimible?.ToString("0.##", CultureInfo.InvariantCulture) ?? "-"} mm", font, PdfSharp.Drawing.XBrushes.Black, 6, 40);
                // Ten bars from black (gray 0.0) to gray 0.9 across the width minus 6 points per
                // side, so the compatibility PNG shows which shades the 50 % threshold turns
                // black.
                for (int i = 0; i < 10; i++)
                {
                    var gris = PdfSharp.Drawing.XColor.FromGrayScale(i / 10.0);
                    gfx.DrawRectangle(new PdfSharp.Drawing.XSolidBrush(gris), 6 + i * (anchoPt - 12) / 10, 60, (anchoPt - 12) / 10, 30);
                }
                doc.Save(pdfPath);
            }

            var generados = new List<string> { pdfPath };
            var bytes = File.ReadAllBytes(pdfPath);
            // The PDF is rendered back at thermal DPI whatever the paper, so the PNGs match what a
            // thermal print would receive.
            using (var sk = Conversion.ToImage(bytes, page: 0, options: new RenderOptions(Dpi: DpiTermica)))
            {
                string normal = Path.Combine(outputDirectory, $"raster-{anchoMm}mm-{sello}-normal.png");
                GuardarPng(sk, normal);
                generados.Add(normal);
                using var bn = ToBlancoYNegro(sk);
                string compat = Path.Combine(outputDirectory, $"raster-{anchoMm}mm-{sello}-compatibilidad.png");
                GuardarPng(bn, compat);
                generados.Add(compat);
            }

            // Paths in order: the PDF, the normal PNG and the compatibility PNG.
            return generados;
        }

        /// <summary>
        /// Returns null for a blank name, an empty store, malformed JSON, a non-object entry or no
        /// match.
        /// </summary>
        private static JObject? LeerPerfil(string? printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return null;
            var json = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var token = JsonConvert.DeserializeObject<JToken?>(json);
                if (token is JObject raiz)
                {
                    // Names match case-insensitively, so a request for "caja 1" finds a key stored
                    // as "CAJA 1".
                    return raiz.TryGetValue(printerName, StringComparison.OrdinalIgnoreCase, out var perfil) ? perfil as JObject : null;
                }
                // Formato viejo: [ { "printer": "X", "horizontalShiftMm": Y } ]
                if (token is JArray lista)
                {
                    // In the list format, the entry's printer field is trimmed before the
                    // case-insensitive compare, and the first match wins.
                    return lista.OfType<JObject>().FirstOrDefault(o =>
                        string.Equals(o.Value<string>("printer")?.Trim(), printerName, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (JsonException)
            {
                // JSON malformado: sin calibración.
            }
            return null;
        }

        /// <summary>
        /// Sets one key in the printer's profile, or removes it when the value is null, and writes
        /// the whole store back to the setting.
        /// </summary>
        private static void EscribirPerfil(string? printerName, string clave, JToken? valor)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return;
            var json = Settings.Default.ThermalPrinterCalibrations ?? string.Empty;
            JObject raiz;
            try
            {
                // Malformed JSON and any root that is not an object, including the list format
                // LeerPerfil still reads, start from an empty object, so the written store is
                // always in the keyed format.
                raiz = string.IsNullOrWhiteSpace(json) ? new JObject() : JsonConvert.DeserializeObject<JToken?>(json) as JObject ?? new JObject();
            }
            catch (JsonException)
            {
                raiz = new JObject();
            }

            JObject perfil;
            string claveImpresora = printerName;
            if (raiz.TryGetValue(printerName, StringComparison.OrdinalIgnoreCase, out var existente) && existente is JObject obj)
            {
                perfil = obj;
                // JObject.Remove compares names exactly, so the stored name is kept; with "CAJA 1"
                // stored and "caja 1" requested, removing by the requested name would miss the
                // property.
                claveImpresora = ((JProperty)obj.Parent!).Name;
            }
            else
            {
                perfil = new JObject();
                // The new profile is attached first; if the value is null, the profile stays empty
                // and is removed again below.
                raiz[printerName] = perfil;
            }

            if (valor == null) perfil.Remove(clave);
            else perfil[clave] = valor;

            // Empty profiles are dropped, and an empty store becomes an empty string, which
            // LeerPerfil treats as no calibration.
            if (!perfil.HasValues) raiz.Remove(claveImpresora);
            Settings.Default.ThermalPrinterCalibrations = raiz.HasValues ? raiz.ToString(Formatting.None) : string.Empty;
        }

        /// <summary>Umbral al 50 %: cada píxel queda negro o blanco, como lo imprime un cabezal térmico.</summary>
        private static SKBitmap ToBlancoYNegro(SKBitmap origen)
        {
            // Thresholds into a new bitmap of the same size and leaves the source untouched.
            // Example: (200, 40, 40) gives 59.8 + 23.48 + 4.56 = 87.84, below 128, so black; (200,
            // 200, 200) gives 200, so white. Only a fully transparent pixel counts as paper.
            var destino = new SKBitmap(origen.Width, origen.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            for (int y = 0; y < origen.Height; y++)
            {
                for (int x = 0; x < origen.Width; x++)
                {
                    var c = origen.GetPixel(x, y);
                    // Transparente cuenta como blanco (papel).
                    double luminancia = c.Alpha == 0 ? 255 : (0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue);
                    destino.SetPixel(x, y, luminancia < 128 ? SKColors.Black : SKColors.White);
                }
            }
            return destino;
        }

        /// <summary>
        /// The round trip through PNG bytes turns the Skia image into a GDI+ Bitmap that PrintPage
        /// can draw.
        /// </summary>
        private static Bitmap ToBitmap(SKBitmap sk, int dpi)
        {
            using var data = sk.Encode(SKEncodedImageFormat.Png, 100);
            using var ms = new MemoryStream(data.ToArray());
            var bmp = new Bitmap(ms);
            bmp.SetResolution(dpi, dpi);
            return bmp;
        }

        private static void GuardarPng(SKBitmap sk, string path)
        {
            using var data = sk.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, data.ToArray());
        }
    }
}
