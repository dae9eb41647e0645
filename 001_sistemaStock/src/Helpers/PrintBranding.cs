/*
 * Supplies an image embedded in the assembly for printed output, either as inline HTML or drawn
 * into a QuestPDF container. Both paths produce nothing when IsEnabled is false.
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace sistemaStock.Helpers
{
    public static class PrintBranding
    {
        /// <summary>
        /// Read once on first use and then cached. A missing resource throws
        /// InvalidOperationException, and Lazy's default thread-safety mode caches that exception
        /// for later calls as well.
        /// </summary>
        private static readonly Lazy<byte[]> ImageData = new(() =>
        {
            using var stream = typeof(PrintBranding).Assembly.GetManifestResourceStream("sistemaStock.PrintBranding.png")
                ?? throw new InvalidOperationException("No se encontró la imagen de atribución de PRIRATO.");
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        });

        public static byte[] GetImageBytes() => ImageData.Value;

        public static bool IsEnabled => Settings.Default.MostrarMarcaPriratoEnDocumentos;

        /// <summary>
        /// The bytes are Base64-encoded again on every access.
        /// </summary>
        public static string HtmlImage => "<img src=\"data:image/png;base64," + Convert.ToBase64String(ImageData.Value) + "\" alt=\"Generado con PRIRATO\" style=\"display:block;margin:0 auto;width:50mm;max-width:100%;height:auto;\" />";

        public static string HtmlFooter(string cssClass)
        {
            if (!IsEnabled) return string.Empty;
            // cssClass is inserted into the class attribute exactly as given.
            return "<div class=\"" + cssClass + "\">" + HtmlImage + "</div>";
        }

        public static void Compose(IContainer container, float widthMm)
        {
            if (!IsEnabled) return;

            // The width is fixed in millimetres, and FitWidth scales the height to match.
            container.AlignCenter().Width(widthMm, Unit.Millimetre).Image(ImageData.Value).FitWidth();
        }
    }
}
