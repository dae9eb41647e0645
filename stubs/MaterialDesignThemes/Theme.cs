// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): Theme and BaseTheme, the base (light or
// dark) and the primary and secondary colours that PaletteHelper puts into the resources.
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum BaseTheme
    {
        Inherit,
        Light,
        Dark
    }

    public class Theme
    {
        public BaseTheme Base { get; set; }

        public Color PrimaryMid { get; set; }

        public Color SecondaryMid { get; set; }

        public static Theme Create(BaseTheme baseTheme, Color primary, Color secondary)
            => new() { Base = baseTheme, PrimaryMid = primary, SecondaryMid = secondary };
    }
}
