// Stand-in for QuestPDF: the settings, units, containers and text style the program's documents use.
namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
        Enterprise
    }

    public enum Unit
    {
        Point,
        Meter,
        Centimetre,
        Millimetre,
        Feet,
        Inch,
        Mil
    }

    /// <summary>A place in the layout that takes one child element.</summary>
    public interface IContainer
    {
    }

    /// <summary>The document being composed: it takes pages.</summary>
    public interface IDocumentContainer
    {
    }

    /// <summary>A text style: every value left null is taken from the surrounding default style.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }
        internal int? Weight { get; init; }
        internal bool? IsItalic { get; init; }
        internal float? Spacing { get; init; }
        internal float? Height { get; init; }
        internal bool? IsUnderlined { get; init; }

        /// <summary>This style's values over those of <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            Family = Family ?? parent.Family,
            Weight = Weight ?? parent.Weight,
            IsItalic = IsItalic ?? parent.IsItalic,
            Spacing = Spacing ?? parent.Spacing,
            Height = Height ?? parent.Height,
            IsUnderlined = IsUnderlined ?? parent.IsUnderlined
        };
    }

    internal static class UnitExtensions
    {
        internal static float ToPoints(this float value, Unit unit) => unit switch
        {
            Unit.Meter => value * 100f / 2.54f * 72f,
            Unit.Centimetre => value / 2.54f * 72f,
            Unit.Millimetre => value / 25.4f * 72f,
            Unit.Feet => value * 12f * 72f,
            Unit.Inch => value * 72f,
            Unit.Mil => value / 1000f * 72f,
            _ => value
        };
    }
}
