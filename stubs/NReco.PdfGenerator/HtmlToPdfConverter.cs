// Stand-in for NReco.PdfGenerator: HtmlToPdfConverter. Like the real one it hands the HTML to
// wkhtmltopdf (from PdfToolPath, the program's folder or the PATH). Where wkhtmltopdf is not
// installed, the plain stand-in writes the HTML's text, line by line, as a PDF of the page size asked.
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace NReco.PdfGenerator
{
    public enum PageSize
    {
        Default,
        A4,
        A3,
        A5,
        Letter,
        Legal
    }

    public enum PageOrientation
    {
        Default,
        Portrait,
        Landscape
    }

    /// <summary>Page margins in millimetres.</summary>
    public class PageMargins
    {
        public float? Top { get; set; }

        public float? Bottom { get; set; }

        public float? Left { get; set; }

        public float? Right { get; set; }
    }

    public class HtmlToPdfConverter
    {
        public PageSize Size { get; set; } = PageSize.Default;

        public PageOrientation Orientation { get; set; } = PageOrientation.Default;

        public PageMargins Margins { get; set; } = new();

        public float Zoom { get; set; } = 1f;

        public string? CustomWkHtmlArgs { get; set; }

        /// <summary>The folder that holds wkhtmltopdf.</summary>
        public string? PdfToolPath { get; set; }

        public byte[] GeneratePdf(string htmlContent)
        {
            ArgumentNullException.ThrowIfNull(htmlContent);
            var tool = FindTool();
            // When no wkhtmltopdf is found, this stub still returns a PDF, built with QuestPDF
            // from the HTML's bare text, with no CSS, images or table layout. NReco's converter
            // always renders through wkhtmltopdf and has no such text fallback.
            return tool is null ? GeneratePlainPdf(htmlContent) : RunTool(tool, htmlContent);
        }

        private string? FindTool()
        {
            var name = OperatingSystem.IsWindows() ? "wkhtmltopdf.exe" : "wkhtmltopdf";
            var folders = new[] { PdfToolPath, AppContext.BaseDirectory }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            return folders.Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => Path.Combine(f!, name))
                .FirstOrDefault(File.Exists);
        }

        private byte[] RunTool(string tool, string html)
        {
            var info = new ProcessStartInfo(tool)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            info.ArgumentList.Add("-q");
            if (Size != PageSize.Default) { info.ArgumentList.Add("--page-size"); info.ArgumentList.Add(Size.ToString()); }
            if (Orientation != PageOrientation.Default) { info.ArgumentList.Add("--orientation"); info.ArgumentList.Add(Orientation.ToString()); }
            if (Zoom != 1f) { info.ArgumentList.Add("--zoom"); info.ArgumentList.Add(Zoom.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            void Margin(string flag, float? value)
            {
                if (value is null) return;
                info.ArgumentList.Add(flag);
                info.ArgumentList.Add(value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "mm");
            }
            Margin("-T", Margins.Top);
            Margin("-B", Margins.Bottom);
            Margin("-L", Margins.Left);
            Margin("-R", Margins.Right);
            foreach (Match arg in Regex.Matches(CustomWkHtmlArgs ?? string.Empty, "\"[^\"]*\"|\\S+"))
                info.ArgumentList.Add(arg.Value.Trim('"'));
            info.ArgumentList.Add("-");
            info.ArgumentList.Add("-");

            using var process = Process.Start(info) ?? throw new InvalidOperationException("No se pudo iniciar wkhtmltopdf.");
            var errors = process.StandardError.ReadToEndAsync();
            using var output = new MemoryStream();
            var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
            using (var input = new StreamWriter(process.StandardInput.BaseStream, new System.Text.UTF8Encoding(false)))
                input.Write(html);
            copy.Wait();
            process.WaitForExit();
            if (process.ExitCode != 0 && output.Length == 0)
                throw new InvalidOperationException($"wkhtmltopdf terminó con código {process.ExitCode}: {errors.Result}");
            return output.ToArray();
        }

        /// <summary>The HTML's text, without markup, one line per block, on pages of the size asked.</summary>
        private byte[] GeneratePlainPdf(string html)
        {
            var text = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|tr|li|h[1-6]|table|section)\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]\s*>", "  ", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", string.Empty));
            var lines = text.Split('\n').Select(l => Regex.Replace(l, @"[ \t\r\u00A0]+", " ").Trim()).Where(l => l.Length > 0).ToList();

            // The text fallback never uses CustomWkHtmlArgs, which the library passes to
            // wkhtmltopdf. Unset margins become 10 mm here.
            var (width, height) = Size switch
            {
                PageSize.A3 => (297f, 420f),
                PageSize.A5 => (148f, 210f),
                PageSize.Letter => (215.9f, 279.4f),
                PageSize.Legal => (215.9f, 355.6f),
                _ => (210f, 297f)
            };
            if (Orientation == PageOrientation.Landscape) (width, height) = (height, width);
            return Document.Create(document => document.Page(page =>
            {
                page.Size(width, height, Unit.Millimetre);
                page.MarginTop(Margins.Top ?? 10, Unit.Millimetre);
                page.MarginBottom(Margins.Bottom ?? 10, Unit.Millimetre);
                page.MarginLeft(Margins.Left ?? 10, Unit.Millimetre);
                page.MarginRight(Margins.Right ?? 10, Unit.Millimetre);
                page.DefaultTextStyle(style => style.FontSize(10 * Math.Max(0.5f, Zoom)));
                page.Content().Column(column =>
                {
                    foreach (var line in lines)
                        column.Item().Text(line);
                });
            })).GeneratePdf();
        }
    }
}
