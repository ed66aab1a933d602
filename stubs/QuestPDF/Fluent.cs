// Stand-in for QuestPDF's fluent API (not served by NuGet here): the descriptors and container
// extensions that OmrGrader.Core's reports call. Each call builds the element tree of Layout.cs.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal readonly List<PageDescriptor> Pages = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void GeneratePdf(string path) => PdfWriter.Write(this, path);
}

public static class DocumentExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((Document)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginPt;
    internal bool RightToLeft;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size(PageSize size) => PageSize = size;
    /// <summary>
    /// Only centimetres are converted; any other unit is taken as points, whereas QuestPDF converts
    /// each unit.
    /// </summary>
    public void Margin(float value, Unit unit = Unit.Point) => MarginPt = unit == Unit.Centimetre ? value * 28.3465f : value;
    public void ContentFromRightToLeft() => RightToLeft = true;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, params string[] families) => style with { Families = families };
    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
}

public static class ContainerExtensions
{
    private static Container C(IContainer c) => (Container)c;

    public static IContainer Padding(this IContainer c, float value) => C(c).Pad(value, value, value, value);
    public static IContainer PaddingTop(this IContainer c, float value) => C(c).Pad(0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer c, float value) => C(c).Pad(0, 0, 0, value);
    public static IContainer AlignCenter(this IContainer c) { C(c).Centered = true; return c; }
    /// <summary>
    /// AlignMiddle, AlignBottom, BorderColor and BorderBottom do nothing here and return the same
    /// container; in QuestPDF they align the content or draw a border.
    /// </summary>
    public static IContainer AlignMiddle(this IContainer c) => c;
    public static IContainer AlignBottom(this IContainer c) => c;
    public static IContainer Background(this IContainer c, Color color) { C(c).Background = color; return c; }
    public static IContainer BorderColor(this IContainer c, Color color) => c;
    public static IContainer BorderBottom(this IContainer c, float width) => c;
    public static IContainer MaxHeight(this IContainer c, float value) { C(c).MaxHeight = value; return c; }
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnElement();
        C(c).Child = column;
        handler(new ColumnDescriptor(column));
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new RowElement();
        C(c).Child = row;
        handler(new RowDescriptor(row));
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var table = new TableElement();
        C(c).Child = table;
        handler(new TableDescriptor(table));
    }

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var element = new TextElement(C(c).Centered);
        C(c).Child = element;
        return new TextDescriptor(element).Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var element = new TextElement(C(c).Centered);
        C(c).Child = element;
        handler(new TextDescriptor(element));
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        C(c).Child = new ImageElement(data, C(c).Centered);
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
    {
        var line = new LineElement(thickness);
        C(c).Child = line;
        return new LineDescriptor(line);
    }
}

public sealed class ColumnDescriptor
{
    private readonly ColumnElement _column;
    internal ColumnDescriptor(ColumnElement column) => _column = column;

    public void Spacing(float value) => _column.Spacing = value;

    public IContainer Item() => Container.AddTo(_column.Items);
}

public sealed class RowDescriptor
{
    private readonly RowElement _row;
    internal RowDescriptor(RowElement row) => _row = row;

    private IContainer Add(RowElement.SizeKind kind, float size)
    {
        var item = new Container();
        _row.Items.Add((kind, size, item));
        return item;
    }

    public IContainer RelativeItem(float size = 1) => Add(RowElement.SizeKind.Relative, size);
    public IContainer ConstantItem(float size) => Add(RowElement.SizeKind.Constant, size);
    public IContainer AutoItem() => Add(RowElement.SizeKind.Auto, 0);
}

public sealed class TableDescriptor
{
    private readonly TableElement _table;
    internal TableDescriptor(TableElement table) => _table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(_table));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_table.Header));

    public IContainer Cell() => Container.AddTo(_table.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;
    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void ConstantColumn(float width) => _table.Columns.Add((false, width));
    public void RelativeColumn(float width = 1) => _table.Columns.Add((true, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> _cells;
    internal TableCellDescriptor(List<Container> cells) => _cells = cells;

    public IContainer Cell() => Container.AddTo(_cells);
}

public sealed class TextDescriptor
{
    private readonly TextElement _text;
    internal TextDescriptor(TextElement text) => _text = text;

    private TextSpanDescriptor Add(string text, SpanKind kind)
    {
        var span = new Span(text, kind);
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public TextSpanDescriptor Span(string text) => Add(text, SpanKind.Plain);
    public TextSpanDescriptor CurrentPageNumber() => Add("", SpanKind.PageNumber);
    public TextSpanDescriptor TotalPages() => Add("", SpanKind.TotalPages);
}

public sealed class TextSpanDescriptor
{
    private readonly Span _span;
    internal TextSpanDescriptor(Span span) => _span = span;

    public TextSpanDescriptor FontSize(float size) { _span.Style = _span.Style with { Size = size }; return this; }
    public TextSpanDescriptor Bold() { _span.Style = _span.Style with { Bold = true }; return this; }
    public TextSpanDescriptor FontColor(Color color) { _span.Style = _span.Style with { Color = color }; return this; }
}

/// <summary>
/// FitArea has no effect in this stub; in QuestPDF it sets how the image is scaled into its area.
/// </summary>
public sealed class ImageDescriptor
{
    /// <summary>The image is always scaled to fit its area, keeping its proportions.</summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly LineElement _line;
    internal LineDescriptor(LineElement line) => _line = line;

    public LineDescriptor LineColor(Color color) { _line.Color = color; return this; }
}
