// Stand-in for QuestPDF (not served by NuGet here): only the types and members that
// OmrGrader.Core's reports call, in QuestPDF's namespaces. Pages are drawn with SkiaSharp's
// PDF document; see Layout.cs.
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// Nothing in this stub reads this value, so documents are produced whatever licence type
        /// is set, or none at all. QuestPDF itself refuses to generate a document until a licence
        /// type has been set.
        /// </summary>
        public static Infrastructure.LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Centimetre }

    /// <summary>A colour as a hex string, as the reports write it.</summary>
    public readonly record struct Color(string Hex)
    {
        public static implicit operator Color(string hex) => new(hex);
        public static implicit operator string(Color color) => color.Hex;
    }

    public interface IContainer;

    public interface IDocumentContainer;

    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();
        public IReadOnlyList<string> Families { get; init; } = [];
        public float? Size { get; init; }
        public bool? Bold { get; init; }
        public Color? Color { get; init; }

        /// <summary>This style with the unset parts taken from <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Families = Families.Count > 0 ? Families : parent.Families,
            Size = Size ?? parent.Size,
            Bold = Bold ?? parent.Bold,
            Color = Color ?? parent.Color,
        };
    }
}

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        internal static readonly Dictionary<string, SKTypeface> Registered = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterFontFromFile(string path)
        {
            var typeface = SKTypeface.FromFile(path);
            if (typeface != null) Registered.TryAdd(typeface.FamilyName, typeface);
        }
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.4f, 842f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
            public const string Lighten1 = "#BDBDBD";
            public const string Lighten4 = "#F5F5F5";
        }

        public static class Green
        {
            public const string Darken2 = "#388E3C";
        }

        public static class Orange
        {
            public const string Darken3 = "#EF6C00";
            public const string Darken4 = "#E65100";
        }
    }
}
