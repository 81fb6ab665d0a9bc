// A small stand-in for the QuestPDF API used by PrintService, drawing with PdfSharpCore.
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    readonly List<PageDescriptor> _pages = [];

    Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    public void GeneratePdf(string filePath)
    {
        if (Settings.License is null)
            throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
        using var pdf = new PdfDocument();
        foreach (var page in _pages) page.Render(pdf);
        pdf.Save(filePath);
    }
}

/// <summary>An A4 page set: header on top and footer at the bottom of every page, content flowing between.</summary>
public sealed class PageDescriptor
{
    const double PageWidth = 595.28, PageHeight = 841.89;

    readonly Container _header = new(), _content = new(), _footer = new();
    double _margin;
    TextStyle _style = new();

    public void Margin(float value) => _margin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(new TextStyle());
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    internal void Render(PdfDocument pdf)
    {
        var width = PageWidth - 2 * _margin;
        var style = _style.Over(new TextStyle { Size = 12, Bold = false, Color = "#000000" });
        var header = _header.Layout(width, style, 0);
        var footer = _footer.Layout(width, style, 0);
        var top = _margin + header.Sum(s => s.Height);
        var bottom = PageHeight - _margin - footer.Sum(s => s.Height);

        // Slices go on a page while they fit; a slice taller than a whole page still gets one.
        var pages = new List<List<Slice>> { new() };
        var used = 0d;
        foreach (var slice in _content.Layout(width, style, 0))
        {
            var current = pages[pages.Count - 1];
            if (current.Count > 0 && used + slice.Height > bottom - top)
            {
                pages.Add(current = []);
                used = 0;
            }
            if (slice.Gap && current.Count == 0) continue;
            current.Add(slice);
            used += slice.Height;
        }

        foreach (var slices in pages)
        {
            var page = pdf.AddPage();
            page.Width = PageWidth;
            page.Height = PageHeight;
            using var g = PdfSharpCore.Drawing.XGraphics.FromPdfPage(page);
            Slice.Stack(g, header, _margin, _margin, width);
            Slice.Stack(g, slices, _margin, top, width);
            Slice.Stack(g, footer, _margin, bottom, width);
        }
    }
}

public sealed class ColumnDescriptor
{
    internal ColumnElement Element { get; } = new();

    public void Spacing(float value) => Element.Spacing = value;

    public IContainer Item()
    {
        var item = new Container();
        Element.Items.Add(item);
        return item;
    }
}

public sealed class TableDescriptor
{
    internal TableElement Element { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Element.Columns));

    public void Header(Action<TableHeaderDescriptor> handler) => handler(new TableHeaderDescriptor(Element.HeaderCells));

    /// <summary>The next cell; cells fill the columns left to right, row after row.</summary>
    public IContainer Cell() => TableElement.AddCell(Element.Cells);
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly List<float> _columns;

    internal TableColumnsDefinitionDescriptor(List<float> columns) => _columns = columns;

    /// <summary>A column whose width is its share of the sum of all relative sizes.</summary>
    public void RelativeColumn(float size = 1) => _columns.Add(size);
}

public sealed class TableHeaderDescriptor
{
    readonly List<Container> _cells;

    internal TableHeaderDescriptor(List<Container> cells) => _cells = cells;

    public IContainer Cell() => TableElement.AddCell(_cells);
}

public sealed class TextDescriptor
{
    internal TextElement Element { get; } = new();

    public TextSpanDescriptor Span(string text)
    {
        var span = new TextSpanDescriptor(text);
        Element.Spans.Add(span);
        return span;
    }
}

public sealed class TextSpanDescriptor
{
    internal TextSpanDescriptor(string text) => Text = text;

    internal string Text { get; }
    internal TextStyle Style { get; private set; } = new();

    public TextSpanDescriptor SemiBold() => Set(s => s.Bold = true);
    public TextSpanDescriptor FontSize(float value) => Set(s => s.Size = value);
    public TextSpanDescriptor FontColor(string color) => Set(s => s.Color = color);

    TextSpanDescriptor Set(Action<TextStyle> change)
    {
        change(Style);
        return this;
    }
}

public sealed class LineDescriptor
{
    readonly LineElement _line;

    internal LineDescriptor(LineElement line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(container, column.Element);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Put(container, table.Element);
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        var span = descriptor.Span(text);
        Put(container, descriptor.Element);
        return span;
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Put(container, descriptor.Element);
    }

    public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);
    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);
    public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);

    public static IContainer BorderBottom(this IContainer container, float value) => Put(container, new BorderBottomElement(value)).Child;
    public static IContainer AlignRight(this IContainer container) => Put(container, new AlignElement(1)).Child;
    public static IContainer AlignCenter(this IContainer container) => Put(container, new AlignElement(0.5)).Child;

    public static LineDescriptor LineHorizontal(this IContainer container, float size) =>
        new(Put(container, new LineElement(size)));

    static IContainer Pad(IContainer container, double left, double top, double right, double bottom) =>
        Put(container, new PaddingElement(left, top, right, bottom)).Child;

    static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Container)container).Set(element);
        return element;
    }
}
