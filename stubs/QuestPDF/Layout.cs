// Stand-in for QuestPDF's layout engine (not served by NuGet here): a plain top-to-bottom flow.
// Every page gets its header, content and footer; a column's items and a table's rows go on the
// next page when the page is full (a table's header row is repeated there); text is shaped with
// HarfBuzz and laid out right to left on right-to-left pages. Borders and exact sizes are ignored.
using System.Text.RegularExpressions;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF;

internal sealed class Ctx(TextStyle style, bool rightToLeft)
{
    public TextStyle Style { get; } = style;
    public bool RightToLeft { get; } = rightToLeft;
    public int Page { get; set; } = 99;
    public int Total { get; set; } = 99;
    public SKCanvas? Canvas { get; set; }
}

internal abstract class Element
{
    public abstract float Height(Ctx ctx, float width);
    public virtual float NaturalWidth(Ctx ctx) => 0;
    public abstract void Draw(Ctx ctx, float x, float y, float width, float height);

    protected static SKPaint Paint(Color? color, string fallback = "#000000") =>
        new() { Color = SKColor.TryParse(color?.Hex ?? fallback, out var c) ? c : SKColors.Black, IsAntialias = true };
}

internal sealed class Container : Element, IContainer
{
    public Element? Child;
    public float Left, Top, Right, Bottom;
    public bool Centered;
    public Color? Background;
    public float? MaxHeight;

    public static Container AddTo(List<Container> list)
    {
        var container = new Container();
        list.Add(container);
        return container;
    }

    public IContainer Pad(float left, float top, float right, float bottom)
    {
        (Left, Top, Right, Bottom) = (Left + left, Top + top, Right + right, Bottom + bottom);
        return this;
    }

    public override float Height(Ctx ctx, float width)
    {
        var height = (Child?.Height(ctx, width - Left - Right) ?? 0) + Top + Bottom;
        // MaxHeight only caps the height reported for layout. Draw then hands the child the capped
        // box without clipping, so taller content draws past it, whereas QuestPDF raises a layout
        // error when content cannot fit its constraints.
        return MaxHeight is { } max ? Math.Min(max, height) : height;
    }

    public override float NaturalWidth(Ctx ctx) => (Child?.NaturalWidth(ctx) ?? 0) + Left + Right;

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        if (Background is { } background)
        {
            using var paint = Paint(background);
            ctx.Canvas!.DrawRect(x, y, width, height, paint);
        }
        Child?.Draw(ctx, x + Left, y + Top, width - Left - Right, height - Top - Bottom);
    }

    /// <summary>The pieces that may go on separate pages, each with the gap above it and the
    /// table header to repeat when it starts a page.</summary>
    public IEnumerable<(Element Block, float Gap, Element? Header)> Blocks()
    {
        if (Child is ColumnElement column)
        {
            for (var i = 0; i < column.Items.Count; i++)
            {
                var first = true;
                foreach (var (block, gap, header) in column.Items[i].Blocks())
                {
                    yield return (block, first && i > 0 ? column.Spacing : gap, header);
                    first = false;
                }
            }
        }
        else if (Child is TableElement table)
        {
            var header = table.Header.Count > 0 ? new TableRow(table, table.Header) : null;
            if (header != null) yield return (header, 0, null);
            foreach (var row in table.Rows())
                yield return (new TableRow(table, row), 0, header);
        }
        else
        {
            // Any other child, text included, is a single block that is never split across pages.
            // QuestPDF instead carries long text over to the next page line by line.
            yield return (this, 0, null);
        }
    }
}

internal sealed class ColumnElement : Element
{
    public readonly List<Container> Items = [];
    public float Spacing;

    public override float Height(Ctx ctx, float width) =>
        Items.Sum(i => i.Height(ctx, width)) + Spacing * Math.Max(0, Items.Count - 1);

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        foreach (var item in Items)
        {
            var h = item.Height(ctx, width);
            item.Draw(ctx, x, y, width, h);
            y += h + Spacing;
        }
    }
}

/// <summary>Cells side by side; the first one on the right on a right-to-left page.</summary>
internal abstract class SideBySide : Element
{
    protected abstract IReadOnlyList<(Container Cell, float Width)> Laid(Ctx ctx, float width);

    public override float Height(Ctx ctx, float width) =>
        Laid(ctx, width).Select(c => c.Cell.Height(ctx, c.Width)).DefaultIfEmpty(0).Max();

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        var position = ctx.RightToLeft ? x + width : x;
        foreach (var (cell, w) in Laid(ctx, width))
        {
            if (ctx.RightToLeft) position -= w;
            cell.Draw(ctx, position, y, w, height);
            if (!ctx.RightToLeft) position += w;
        }
    }

    public static float[] Share(float width, IReadOnlyList<(bool Relative, float Size)> parts)
    {
        var rest = Math.Max(0, width - parts.Where(p => !p.Relative).Sum(p => p.Size));
        var relative = parts.Where(p => p.Relative).Sum(p => p.Size);
        return parts.Select(p => p.Relative ? rest * p.Size / Math.Max(relative, 1e-3f) : p.Size).ToArray();
    }
}

internal sealed class RowElement : SideBySide
{
    public enum SizeKind { Relative, Constant, Auto }

    public readonly List<(SizeKind Kind, float Size, Container Item)> Items = [];

    protected override IReadOnlyList<(Container Cell, float Width)> Laid(Ctx ctx, float width)
    {
        var widths = Share(width, Items.Select(i => (i.Kind == SizeKind.Relative,
            i.Kind == SizeKind.Auto ? i.Item.NaturalWidth(ctx) : i.Size)).ToList());
        return Items.Select((i, n) => (i.Item, widths[n])).ToList();
    }
}

internal sealed class TableElement : Element
{
    public readonly List<(bool Relative, float Size)> Columns = [];
    public readonly List<Container> Header = [];
    public readonly List<Container> Cells = [];

    public IEnumerable<List<Container>> Rows() => Cells.Chunk(Math.Max(1, Columns.Count)).Select(r => r.ToList());

    private IEnumerable<TableRow> All() =>
        (Header.Count > 0 ? [Header] : Enumerable.Empty<List<Container>>()).Concat(Rows()).Select(r => new TableRow(this, r));

    public override float Height(Ctx ctx, float width) => All().Sum(r => r.Height(ctx, width));

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        foreach (var row in All())
        {
            var h = row.Height(ctx, width);
            row.Draw(ctx, x, y, width, h);
            y += h;
        }
    }

    public float[] Widths(float width) => SideBySide.Share(width, Columns);
}

internal sealed class TableRow(TableElement table, List<Container> cells) : SideBySide
{
    protected override IReadOnlyList<(Container Cell, float Width)> Laid(Ctx ctx, float width)
    {
        var widths = table.Widths(width);
        return cells.Select((c, i) => (c, widths[Math.Min(i, widths.Length - 1)])).ToList();
    }
}

internal enum SpanKind { Plain, PageNumber, TotalPages }

internal sealed class Span(string text, SpanKind kind)
{
    public string Text { get; } = text;
    public SpanKind Kind { get; } = kind;
    public TextStyle Style { get; set; } = new();
}

internal sealed class TextElement(bool centered) : Element
{
    public readonly List<Span> Spans = [];

    private sealed record Piece(string Text, SKFont Font, SKShaper Shaper, Color? Color, float Width, int Direction);

    private List<Piece> Pieces(Ctx ctx)
    {
        var pieces = new List<Piece>();
        foreach (var span in Spans)
        {
            var style = span.Style.Over(ctx.Style);
            var text = span.Kind switch
            {
                SpanKind.PageNumber => ctx.Page.ToString(),
                SpanKind.TotalPages => ctx.Total.ToString(),
                _ => span.Text,
            };
            foreach (var token in Regex.Split(text, @"(\n|[ \t]+)").Where(t => t.Length > 0))
            {
                var typeface = Fonts.For(style.Families, token);
                // Bold is imitated by emboldening whichever typeface covered the piece. QuestPDF
                // instead selects a typeface of bold weight from the family.
                var font = Fonts.Font(typeface, style.Size ?? 12, style.Bold == true);
                var shaper = Fonts.Shaper(typeface);
                pieces.Add(new Piece(token, font, shaper, style.Color, shaper.Shape(token, font).Width, Fonts.Direction(token)));
            }
        }
        return pieces;
    }

    private static List<List<Piece>> Lines(List<Piece> pieces, float width)
    {
        var lines = new List<List<Piece>> { new() };
        float used = 0;
        foreach (var piece in pieces)
        {
            if (piece.Text == "\n" || (used + piece.Width > width && lines[^1].Count > 0 && !string.IsNullOrWhiteSpace(piece.Text)))
            {
                lines.Add([]);
                used = 0;
                if (piece.Text == "\n") continue;
            }
            lines[^1].Add(piece);
            used += piece.Width;
        }
        return lines;
    }

    private static float LineHeight(List<Piece> line, Ctx ctx) =>
        (line.Count > 0 ? line.Max(p => p.Font.Size) : ctx.Style.Size ?? 12) * 1.3f;

    public override float Height(Ctx ctx, float width) => Lines(Pieces(ctx), width).Sum(l => LineHeight(l, ctx));

    public override float NaturalWidth(Ctx ctx) => Pieces(ctx).Where(p => p.Text != "\n").Sum(p => p.Width) + 1;

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        foreach (var line in Lines(Pieces(ctx), width))
        {
            var lineHeight = LineHeight(line, ctx);
            var lineWidth = line.Sum(p => p.Width);
            var position = centered ? x + (width - lineWidth) / 2 : ctx.RightToLeft ? x + width - lineWidth : x;
            foreach (var piece in Visual(line, ctx.RightToLeft))
            {
                using var paint = Paint(piece.Color);
                var baseline = y + lineHeight * 0.8f;
                ctx.Canvas!.DrawShapedText(piece.Shaper, piece.Text, position, baseline, SKTextAlign.Left, piece.Font, paint);
                position += piece.Width;
            }
            y += lineHeight;
        }
    }

    /// <summary>
    /// The pieces of a line from left to right: runs of left-to-right words (numbers, Latin) keep
    /// their order, and on a right-to-left page the runs themselves go from right to left.
    /// Spaces and punctuation take the direction of the words around them.
    /// </summary>
    private static IEnumerable<Piece> Visual(List<Piece> line, bool rightToLeft)
    {
        // A simple reordering of whole space-separated pieces by their direction stands in for the
        // full Unicode bidirectional algorithm that QuestPDF's text engine applies. Characters
        // inside a piece are never reordered here.
        var paragraph = rightToLeft ? -1 : 1;
        var directions = line.Select((p, i) =>
        {
            if (p.Direction != 0) return p.Direction;
            var before = line.Take(i).LastOrDefault(o => o.Direction != 0)?.Direction ?? paragraph;
            var after = line.Skip(i + 1).FirstOrDefault(o => o.Direction != 0)?.Direction ?? paragraph;
            return before == after ? before : paragraph;
        }).ToList();
        var runs = new List<(int Direction, List<Piece> Pieces)>();
        for (var i = 0; i < line.Count; i++)
        {
            if (i == 0 || directions[i] != directions[i - 1]) runs.Add((directions[i], []));
            runs[^1].Pieces.Add(line[i]);
        }
        var ordered = runs.Select(r => r.Direction < 0 ? Enumerable.Reverse(r.Pieces) : r.Pieces);
        return (rightToLeft ? ordered.Reverse() : ordered).SelectMany(r => r);
    }
}

internal sealed class ImageElement(byte[] data, bool centered) : Element
{
    private readonly SKImage? _image = SKImage.FromEncodedData(data);

    public override float Height(Ctx ctx, float width) =>
        _image is null ? 0 : _image.Height * width / _image.Width;

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        if (_image is null) return;
        var scale = Math.Min(width / _image.Width, height / _image.Height);
        float w = _image.Width * scale, h = _image.Height * scale;
        var dx = centered ? (width - w) / 2 : ctx.RightToLeft ? width - w : 0;
        ctx.Canvas!.DrawImage(_image, SKRect.Create(x + dx, y, w, h), new SKSamplingOptions(SKFilterMode.Linear));
    }
}

internal sealed class LineElement(float thickness) : Element
{
    public Color? Color;

    public override float Height(Ctx ctx, float width) => thickness;

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        using var paint = Paint(Color);
        ctx.Canvas!.DrawRect(x, y, width, thickness, paint);
    }
}

/// <summary>Finds a typeface for a piece of text: a registered or installed font of the asked
/// family when it has every glyph, else an installed font that does.</summary>
internal static class Fonts
{
    private static readonly Dictionary<SKTypeface, SKShaper> Shapers = [];
    private static readonly Dictionary<string, SKTypeface?> Families = [];
    private static readonly Dictionary<(SKTypeface, float, bool), SKFont> Sized = [];

    public static SKTypeface For(IReadOnlyList<string> families, string text)
    {
        var visible = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        return families.Select(Family).FirstOrDefault(t => t != null && Covers(t, visible))
            ?? visible.Select(c => SKFontManager.Default.MatchCharacter(c)).FirstOrDefault(t => t != null && Covers(t, visible))
            ?? Installed.Value.FirstOrDefault(t => Covers(t, visible))
            ?? Installed.Value.FirstOrDefault(t => Covers(t, "ع"))
            ?? SKTypeface.Default;
    }

    /// <summary>One font object for each typeface, size and weight, kept for the reports that follow.</summary>
    public static SKFont Font(SKTypeface typeface, float size, bool bold)
    {
        lock (Sized)
            return Sized.TryGetValue((typeface, size, bold), out var font) ? font
                : Sized[(typeface, size, bold)] = new SKFont(typeface, size) { Embolden = bold };
    }

    /// <summary>The font files of this computer, regular weights first. Skia's Linux build that
    /// PDFtoImage brings has no font lookup of its own, so the folders are read here.</summary>
    private static readonly Lazy<List<SKTypeface>> Installed = new(() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
        }
        .Where(d => d != "" && Directory.Exists(d))
        .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
        .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
        .Order(StringComparer.Ordinal)
        .Select(f => SKTypeface.FromFile(f)).OfType<SKTypeface>()
        .OrderBy(t => t.FontStyle.Weight != (int)SKFontStyleWeight.Normal || t.FontStyle.Slant != SKFontStyleSlant.Upright)
        .ToList());

    private static SKTypeface? Family(string family)
    {
        if (FontManager.Registered.TryGetValue(family, out var registered)) return registered;
        lock (Families)
        {
            if (Families.TryGetValue(family, out var known)) return known;
            var installed = SKFontManager.Default.MatchFamily(family);
            return Families[family] = installed?.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase) == true ? installed
                : Installed.Value.FirstOrDefault(t => t.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static bool Covers(SKTypeface typeface, string text)
    {
        // An empty typeface (a family Skia could not find) has no glyphs at all.
        using var font = new SKFont(typeface);
        return typeface.GlyphCount > 0 && (text.Length == 0 || font.ContainsGlyphs(text));
    }

    public static SKShaper Shaper(SKTypeface typeface)
    {
        lock (Shapers)
            return Shapers.TryGetValue(typeface, out var shaper) ? shaper : Shapers[typeface] = new SKShaper(typeface);
    }

    /// <summary>-1 for right-to-left text (Arabic), 1 for left-to-right letters and digits, 0 for neither.</summary>
    public static int Direction(string text) =>
        text.Any(c => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFEFF') ? -1
        : text.Any(char.IsLetterOrDigit) ? 1 : 0;
}

internal static class PdfWriter
{
    public static void Write(Document document, string path)
    {
        var laid = document.Pages.Select(p => (Page: p, Sheets: Paginate(p))).ToList();
        var total = laid.Sum(l => l.Sheets.Count);
        using var stream = File.Create(path);
        using var pdf = SKDocument.CreatePdf(stream);
        var number = 0;
        foreach (var (page, sheets) in laid)
        {
            foreach (var blocks in sheets)
            {
                var ctx = new Ctx(page.Style, page.RightToLeft) { Page = ++number, Total = total };
                var (width, height, margin) = (page.PageSize.Width, page.PageSize.Height, page.MarginPt);
                var inner = width - 2 * margin;
                ctx.Canvas = pdf.BeginPage(width, height);
                var headerHeight = page.HeaderSlot.Height(ctx, inner);
                var footerHeight = page.FooterSlot.Height(ctx, inner);
                page.HeaderSlot.Draw(ctx, margin, margin, inner, headerHeight);
                foreach (var (block, top, blockHeight) in blocks)
                    block.Draw(ctx, margin, margin + headerHeight + top, inner, blockHeight);
                page.FooterSlot.Draw(ctx, margin, height - margin - footerHeight, inner, footerHeight);
                pdf.EndPage();
            }
        }
        pdf.Close();
    }

    /// <summary>The content blocks of each physical page, with their top and height.</summary>
    private static List<List<(Element Block, float Top, float Height)>> Paginate(PageDescriptor page)
    {
        var ctx = new Ctx(page.Style, page.RightToLeft);
        var inner = page.PageSize.Width - 2 * page.MarginPt;
        var room = page.PageSize.Height - 2 * page.MarginPt
                   - page.HeaderSlot.Height(ctx, inner) - page.FooterSlot.Height(ctx, inner);
        var sheets = new List<List<(Element, float, float)>> { new() };
        float y = 0;
        foreach (var (block, gap, header) in page.ContentSlot.Blocks())
        {
            var height = block.Height(ctx, inner);
            var top = sheets[^1].Count == 0 ? 0 : y + gap;
            // A block taller than the whole room still goes on a page of its own, because the new
            // page is empty. For example, with 700 points of room a 900-point block is placed at
            // top 0 and drawn over the footer's area. QuestPDF stops with a layout error for
            // content that can never fit on a page.
            if (top + height > room && sheets[^1].Count > 0)
            {
                sheets.Add([]);
                top = 0;
                if (header != null)
                {
                    var headerHeight = header.Height(ctx, inner);
                    sheets[^1].Add((header, 0, headerHeight));
                    top = headerHeight;
                }
            }
            sheets[^1].Add((block, top, height));
            y = top + height;
        }
        return sheets;
    }
}
