// Stand-in for QuestPDF: fonts for PDFsharp. The families the documents ask for are looked up among the
// machine's font files (Windows' own fonts, or the usual Linux folders), with a sans or monospace
// fallback when a family is not installed; bold and italic are simulated where no such face exists.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    internal static class Fonts
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<(string, float, XFontStyleEx), XFont> Cache = new();

        internal static XFont Get(TextStyle style)
        {
            Resolver.EnsureInstalled();
            var options = XFontStyleEx.Regular;
            // Weight only chooses between regular and bold here: 600 and above is bold, so Light
            // (300) and Medium (500) both draw as regular. QuestPDF instead asks the font manager
            // for the installed face nearest to the exact weight.
            if ((style.Weight ?? 400) >= 600) options |= XFontStyleEx.Bold;
            if (style.IsItalic == true) options |= XFontStyleEx.Italic;
            var key = (style.Family ?? "Lato", style.Size ?? 12, options);
            lock (Gate)
            {
                if (!Cache.TryGetValue(key, out var font))
                    Cache[key] = font = new XFont(key.Item1, key.Item2, options);
                return font;
            }
        }
    }

    internal sealed class Resolver : IFontResolver
    {
        private static readonly object Gate = new();
        private static bool _installed;
        private static Dictionary<string, string>? _files;

        // Family → file names for regular, bold, italic, bold italic.
        private static readonly Dictionary<string, string[]> Families = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Segoe UI"] = new[] { "segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf" },
            ["Arial"] = new[] { "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" },
            ["Calibri"] = new[] { "calibri.ttf", "calibrib.ttf", "calibrii.ttf", "calibriz.ttf" },
            ["Times New Roman"] = new[] { "times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf" },
            ["Lucida Console"] = new[] { "lucon.ttf", "", "", "" },
            ["Consolas"] = new[] { "consola.ttf", "consolab.ttf", "consolai.ttf", "consolaz.ttf" },
            ["Courier New"] = new[] { "cour.ttf", "courbd.ttf", "couri.ttf", "courbi.ttf" },
            ["Sans"] = new[] { "LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf" },
            ["DejaVu Sans"] = new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" },
            ["Mono"] = new[] { "LiberationMono-Regular.ttf", "LiberationMono-Bold.ttf", "LiberationMono-Italic.ttf", "LiberationMono-BoldItalic.ttf" },
            ["DejaVu Sans Mono"] = new[] { "DejaVuSansMono.ttf", "DejaVuSansMono-Bold.ttf", "DejaVuSansMono-Oblique.ttf", "DejaVuSansMono-BoldOblique.ttf" },
        };

        private static readonly string[] SansFallback = { "Arial", "Segoe UI", "Sans", "DejaVu Sans" };
        private static readonly string[] MonoFallback = { "Consolas", "Courier New", "Mono", "DejaVu Sans Mono", "Lucida Console" };

        internal static void EnsureInstalled()
        {
            lock (Gate)
            {
                if (_installed) return;
                _installed = true;
                if (GlobalFontSettings.FontResolver is null)
                    GlobalFontSettings.FontResolver = new Resolver();
            }
        }

        private static Dictionary<string, string> Files()
        {
            lock (Gate)
            {
                if (_files is not null) return _files;
                _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var folders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
                    "/usr/share/fonts", "/usr/local/share/fonts",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts")
                };
                foreach (var folder in folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
                {
                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories))
                            _files.TryAdd(Path.GetFileName(file), file);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                return _files;
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var files = Files();
            var mono = MonoFallback.Contains(familyName, StringComparer.OrdinalIgnoreCase);
            var order = new[] { familyName }.Concat(mono ? MonoFallback : SansFallback).Concat(mono ? SansFallback : MonoFallback);
            foreach (var family in order)
            {
                if (!Families.TryGetValue(family, out var names)) continue;
                var wanted = names[(bold ? 1 : 0) + (italic ? 2 : 0)];
                if (wanted.Length > 0 && files.TryGetValue(wanted, out var exact))
                    return new FontResolverInfo(exact);
                if (files.TryGetValue(names[0], out var regular))
                    return new FontResolverInfo(regular, bold, italic);
            }
            var any = files.Values.OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            return any is null ? null : new FontResolverInfo(any, bold, italic);
        }

        public byte[]? GetFont(string faceName) => File.Exists(faceName) ? File.ReadAllBytes(faceName) : null;
    }
}
