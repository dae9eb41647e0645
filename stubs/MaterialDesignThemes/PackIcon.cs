// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): PackIcon draws its Kind as a symbol
// glyph chosen from the words of the kind's name (the real library draws the icon's vector path).
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), (d, _) => ((PackIcon)d).UpdateGlyph()));

        private static readonly DependencyPropertyKey GlyphPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Glyph), typeof(string), typeof(PackIcon), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty GlyphProperty = GlyphPropertyKey.DependencyProperty;

        // Word of the kind's name → glyph; the first word of the name found here decides.
        private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
        {
            ["Account"] = "\U0001F464", ["Alert"] = "\u26A0", ["Arrow"] = "\u2B06", ["Backup"] = "\u21BA",
            ["Bank"] = "\U0001F3E6", ["Bell"] = "\U0001F514", ["Broom"] = "\U0001F9F9", ["Calendar"] = "\U0001F4C5",
            ["Cancel"] = "\u2298", ["Cart"] = "\U0001F6D2", ["Cash"] = "\U0001F4B5", ["Chart"] = "\U0001F4C8",
            ["Check"] = "\u2714", ["Checkbox"] = "\u2611", ["Circle"] = "\u25CB", ["Clipboard"] = "\U0001F4CB",
            ["Clock"] = "\U0001F552", ["Close"] = "\u2715", ["Cloud"] = "\u2601", ["Cog"] = "\u2699",
            ["Content"] = "\U0001F4BE", ["Credit"] = "\U0001F4B3", ["Currency"] = "$", ["Database"] = "\U0001F5C4",
            ["Delete"] = "\U0001F5D1", ["Email"] = "\u2709", ["Eye"] = "\U0001F441", ["File"] = "\U0001F4C4",
            ["Filter"] = "\u23F7", ["Folder"] = "\U0001F4C2", ["Help"] = "?", ["History"] = "\U0001F552",
            ["Information"] = "\u2139", ["Lan"] = "\U0001F5A7", ["Link"] = "\U0001F517", ["Loading"] = "\u231B",
            ["Login"] = "\u21E5", ["Logout"] = "\u21E4", ["Magnify"] = "\U0001F50D", ["Menu"] = "\u2630",
            ["Note"] = "\U0001F5D2", ["Notebook"] = "\U0001F4D3", ["Open"] = "\u2197", ["Package"] = "\U0001F4E6",
            ["Palette"] = "\U0001F3A8", ["Paperclip"] = "\U0001F4CE", ["Pause"] = "\u23F8", ["Payment"] = "\U0001F4B3",
            ["Pencil"] = "\u270E", ["Play"] = "\u25B6", ["Playlist"] = "\u2630", ["Plus"] = "+",
            ["Printer"] = "\U0001F5A8", ["Qrcode"] = "\u25A6", ["Receipt"] = "\U0001F9FE", ["Refresh"] = "\u21BB",
            ["Rocket"] = "\U0001F680", ["Scale"] = "\u2696", ["Send"] = "\u27A4", ["Server"] = "\U0001F5A5",
            ["Settings"] = "\u2699", ["Shield"] = "\U0001F6E1", ["Skip"] = "\u23ED", ["Sort"] = "\u21C5",
            ["Stop"] = "\u25A0", ["Table"] = "\u25A6", ["Ticket"] = "\U0001F3AB", ["Truck"] = "\U0001F69A",
            ["Undo"] = "\u21B6", ["Update"] = "\u21BB", ["Upload"] = "\u2B71", ["View"] = "\u25A6",
            ["Wallet"] = "\U0001F45B", ["Whatsapp"] = "\U0001F4AC", ["Wifi"] = "\U0001F4F6", ["Wireless"] = "\U0001F4F6",
        };

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
            IsTabStopProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(false));
            FocusableProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(false));
        }

        public PackIcon()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Glyph)) { RelativeSource = RelativeSource.TemplatedParent });
            text.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI Symbol"));
            text.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(ForegroundProperty));
            var box = new FrameworkElementFactory(typeof(Viewbox));
            box.SetValue(Viewbox.StretchProperty, Stretch.Uniform);
            box.AppendChild(text);
            Template = new ControlTemplate(typeof(PackIcon)) { VisualTree = box };
            UpdateGlyph();
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>
        /// The library's icon exposes its shape as path data rather than this Glyph text, so code
        /// or styles that read that path find nothing here.
        /// </summary>
        public string Glyph => (string)GetValue(GlyphProperty);

        private void UpdateGlyph() => SetValue(GlyphPropertyKey, GlyphFor(Kind));

        private static string GlyphFor(PackIconKind kind)
        {
            var name = kind.ToString();
            var words = Regex.Matches(name, "[A-Z][a-z]*|[0-9]+").Select(m => m.Value).ToList();
            if (words.Count == 0 || !Enum.IsDefined(kind))
                return "\u25CF";
            // Directions and window buttons read from the whole name.
            if (words.Contains("Left")) return words.Contains("Double") ? "\u00AB" : "\u2039";
            if (words.Contains("Right")) return "\u203A";
            if (words.Contains("Up") && words[0] != "Arrow") return "\u02C4";
            if (words.Contains("Down")) return "\u02C5";
            if (words[0] == "Window")
                return words.Contains("Close") ? "\u2715" : words.Contains("Maximize") ? "\u25A1" : "\u2013";
            foreach (var word in words)
                if (Glyphs.TryGetValue(word, out var glyph))
                    return glyph;
            return words[0].Substring(0, 1);
        }
    }
}
