// Stand-in for QuestPDF: page sizes and the colour palette (QuestPDF.Helpers) the program names.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public PageSize(float width, float height, Unit unit = Unit.Point)
        {
            Width = width.ToPoints(unit);
            Height = height.ToPoints(unit);
        }

        public float Width { get; }

        public float Height { get; }
    }

    public static class PageSizes
    {
        public static PageSize A3 => new(297, 420, Unit.Millimetre);
        public static PageSize A4 => new(210, 297, Unit.Millimetre);
        public static PageSize A5 => new(148, 210, Unit.Millimetre);
        public static PageSize Letter => new(8.5f, 11f, Unit.Inch);

        public static PageSize Portrait(this PageSize size)
            => new(Math.Min(size.Width, size.Height), Math.Max(size.Width, size.Height));

        public static PageSize Landscape(this PageSize size)
            => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }

    public static class Colors
    {
        public const string Black = "#000000";
        public const string White = "#FFFFFF";
        public const string Transparent = "#00000000";

        public static class Grey
        {
            public const string Lighten5 = "#FAFAFA";
            public const string Lighten4 = "#F5F5F5";
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten1 = "#BDBDBD";
            public const string Medium = "#9E9E9E";
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
            public const string Darken3 = "#424242";
            public const string Darken4 = "#212121";
        }

        public static class Red
        {
            public const string Lighten1 = "#EF5350";
            public const string Medium = "#F44336";
            public const string Darken1 = "#E53935";
            public const string Accent1 = "#FF8A80";
            public const string Accent2 = "#FF5252";
            public const string Accent3 = "#FF1744";
            public const string Accent4 = "#D50000";
        }
    }
}
