// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): PaletteHelper.SetTheme writes the theme's
// colours into the MaterialDesign dictionary merged into the application's resources (added first,
// so the application's own dictionaries keep the last word), as the real library does.
using System.Windows;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class PaletteHelper
    {
        /// <summary>
        /// This stub writes only the ten keys below, while the real SetTheme sets many more theme
        /// brushes.
        /// </summary>
        public void SetTheme(Theme theme)
        {
            ArgumentNullException.ThrowIfNull(theme);
            var app = Application.Current ?? throw new InvalidOperationException("No hay una aplicación WPF en curso.");
            var resources = app.Resources.MergedDictionaries
                .FirstOrDefault(d => d.Source?.OriginalString.Contains("MaterialDesignThemes.Wpf") == true);
            if (resources is null)
            {
                resources = new ResourceDictionary();
                app.Resources.MergedDictionaries.Insert(0, resources);
            }

            var dark = theme.Base == BaseTheme.Dark;
            SetBrush(resources, "PrimaryHueMid", theme.PrimaryMid);
            // The real library takes the light and dark hues from the theme itself. Here they are
            // blended 30% from the mid hue toward white or black, so a red channel of 63 becomes
            // 63 + 192 × 0.3 = 120 after truncation.
            SetBrush(resources, "PrimaryHueLight", Blend(theme.PrimaryMid, Colors.White, 0.3));
            SetBrush(resources, "PrimaryHueDark", Blend(theme.PrimaryMid, Colors.Black, 0.3));
            SetBrush(resources, "SecondaryHueMid", theme.SecondaryMid);
            SetBrush(resources, "PrimaryHueMidForeground", Colors.White);
            SetBrush(resources, "MaterialDesignPaper", dark ? Color.FromRgb(0x30, 0x30, 0x30) : Color.FromRgb(0xFA, 0xFA, 0xFA));
            SetBrush(resources, "MaterialDesignBody", dark ? Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xDD, 0x00, 0x00, 0x00));
            SetBrush(resources, "MaterialDesignCardBackground", dark ? Color.FromRgb(0x42, 0x42, 0x42) : Colors.White);
            SetBrush(resources, "MaterialDesignChipBackground", dark ? Color.FromRgb(0x2E, 0x3C, 0x43) : Color.FromRgb(0xE0, 0xE0, 0xE0));
            SetBrush(resources, "MaterialDesignDivider", dark ? Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x1F, 0x00, 0x00, 0x00));
        }

        private static void SetBrush(ResourceDictionary resources, string name, Color color)
        {
            // A brush key carries "Brush" in the palette's names, but the MaterialDesign* names are brushes as they are.
            var key = name.StartsWith("MaterialDesign", StringComparison.Ordinal) ? name : name + "Brush";
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            resources[key] = brush;
            if (!name.StartsWith("MaterialDesign", StringComparison.Ordinal))
                resources[name + "Color"] = color;
        }

        private static Color Blend(Color color, Color with, double amount)
            => Color.FromArgb(color.A,
                (byte)(color.R + (with.R - color.R) * amount),
                (byte)(color.G + (with.G - color.G) * amount),
                (byte)(color.B + (with.B - color.B) * amount));
    }
}
