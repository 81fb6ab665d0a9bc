// A small stand-in for the QuestPDF API used by PrintService, drawing with PdfSharpCore.
// Elements are laid out at a width into slices: stacked pieces of known height that are never
// split across pages (a text line, a table row). Drawing gives each slice the box it fills.
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace QuestPDF.Infrastructure;

internal sealed class Slice(double height, Action<XGraphics, XRect> draw, bool gap = false)
{
    public double Height { get; } = height;
    public Action<XGraphics, XRect> Draw { get; } = draw;
    /// <summary>Spacing between column items, dropped at the top of a page.</summary>
    public bool Gap { get; } = gap;

    public static readonly Action<XGraphics, XRect> Nothing = (_, _) => { };

    public static void Stack(XGraphics g, List<Slice> slices, double x, double y, double width) =>
        Stack(g, slices, new XRect(x, y, width, slices.Sum(s => s.Height)));

    /// <summary>Draws the slices top-down in the box; the last one takes any height left over.</summary>
    public static void Stack(XGraphics g, List<Slice> slices, XRect box)
    {
        var y = box.Y;
        for (var i = 0; i < slices.Count; i++)
        {
            var height = i == slices.Count - 1 ? box.Bottom - y : slices[i].Height;
            slices[i].Draw(g, new XRect(box.X, y, box.Width, height));
            y += slices[i].Height;
        }
    }

    public static XColor ParseColor(string hex)
    {
        var rgb = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
    }
}

internal abstract class Element
{
    /// <param name="align">Horizontal text alignment: 0 left, 0.5 centre, 1 right.</param>
    public abstract List<Slice> Layout(double width, TextStyle style, double align);
}

internal sealed class Container : Element, IContainer
{
    Element? _child;

    public void Set(Element child)
    {
        if (_child is not null) throw new InvalidOperationException("A container holds only one element.");
        _child = child;
    }

    public override List<Slice> Layout(double width, TextStyle style, double align) =>
        _child?.Layout(width, style, align) ?? [];
}

internal abstract class Wrapper : Element
{
    public Container Child { get; } = new();
}

internal sealed class PaddingElement(double left, double top, double right, double bottom) : Wrapper
{
    public override List<Slice> Layout(double width, TextStyle style, double align)
    {
        var inner = Child.Layout(width - left - right, style, align);
        if (inner.Count == 0) inner.Add(new Slice(0, Slice.Nothing));
        return inner.Select((s, i) =>
        {
            var t = i == 0 ? top : 0;
            var b = i == inner.Count - 1 ? bottom : 0;
            return new Slice(s.Height + t + b,
                (g, r) => s.Draw(g, new XRect(r.X + left, r.Y + t, r.Width - left - right, r.Height - t - b)), s.Gap);
        }).ToList();
    }
}

internal sealed class BorderBottomElement(double thickness) : Wrapper
{
    public override List<Slice> Layout(double width, TextStyle style, double align)
    {
        var slices = Child.Layout(width, style, align);
        if (slices.Count == 0) slices.Add(new Slice(0, Slice.Nothing));
        var last = slices[slices.Count - 1];
        slices[slices.Count - 1] = new Slice(last.Height, (g, r) =>
        {
            last.Draw(g, r);
            var y = r.Bottom - thickness / 2;
            g.DrawLine(new XPen(XColors.Black, thickness), r.Left, y, r.Right, y);
        });
        return slices;
    }
}

internal sealed class AlignElement(double align) : Wrapper
{
    public override List<Slice> Layout(double width, TextStyle style, double _) => Child.Layout(width, style, align);
}

internal sealed class LineElement(double thickness) : Element
{
    public string Color { get; set; } = "#000000";

    public override List<Slice> Layout(double width, TextStyle style, double align) =>
    [
        new Slice(thickness, (g, r) =>
        {
            var y = r.Y + thickness / 2;
            g.DrawLine(new XPen(Slice.ParseColor(Color), thickness), r.Left, y, r.Right, y);
        }),
    ];
}

internal sealed class ColumnElement : Element
{
    public List<Container> Items { get; } = [];
    public double Spacing { get; set; }

    public override List<Slice> Layout(double width, TextStyle style, double align)
    {
        var slices = new List<Slice>();
        foreach (var item in Items)
        {
            var inner = item.Layout(width, style, align);
            if (inner.Count == 0) continue;
            if (slices.Count > 0 && Spacing > 0) slices.Add(new Slice(Spacing, Slice.Nothing, gap: true));
            slices.AddRange(inner);
        }
        return slices;
    }
}

internal sealed class TableElement : Element
{
    public List<float> Columns { get; } = [];
    public List<Container> HeaderCells { get; } = [];
    public List<Container> Cells { get; } = [];

    public static IContainer AddCell(List<Container> cells)
    {
        var cell = new Container();
        cells.Add(cell);
        return cell;
    }

    public override List<Slice> Layout(double width, TextStyle style, double align)
    {
        if (Columns.Count == 0) throw new InvalidOperationException("The table defines no columns.");
        var total = Columns.Sum();
        var widths = Columns.Select(c => width * c / total).ToArray();
        return [.. Rows(HeaderCells, widths, style, align), .. Rows(Cells, widths, style, align)];
    }

    /// <summary>One slice per row; a row is as tall as its tallest cell, and every cell fills that height.</summary>
    static IEnumerable<Slice> Rows(List<Container> cells, double[] widths, TextStyle style, double align)
    {
        for (var i = 0; i < cells.Count; i += widths.Length)
        {
            var row = cells.Skip(i).Take(widths.Length).Select((c, k) => c.Layout(widths[k], style, align)).ToList();
            yield return new Slice(row.Max(r => r.Sum(s => s.Height)), (g, box) =>
            {
                var x = box.X;
                for (var k = 0; k < row.Count; k++)
                {
                    Slice.Stack(g, row[k], new XRect(x, box.Y, widths[k], box.Height));
                    x += widths[k];
                }
            });
        }
    }
}

internal sealed class TextElement : Element
{
    const string Family = "DejaVu Sans";
    static readonly Regex Tokens = new(@"\r?\n| +|[^ \r\n]+");
    static readonly Dictionary<(double, bool), XFont> Fonts = [];
    static readonly XGraphics Measurer = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);

    public List<Fluent.TextSpanDescriptor> Spans { get; } = [];

    sealed class Run(string text, XFont font, XBrush brush)
    {
        public string Text { get; } = text;
        public XFont Font { get; } = font;
        public XBrush Brush { get; } = brush;
        public double Width { get; } = Measure(text, font);
    }

    public override List<Slice> Layout(double width, TextStyle style, double align)
    {
        var lines = new List<List<Run>> { new() };
        var used = 0d;
        var firstFont = Font(Spans.Count > 0 ? Spans[0].Style.Over(style) : style);
        foreach (var span in Spans)
        {
            var spanStyle = span.Style.Over(style);
            var font = Font(spanStyle);
            var brush = new XSolidBrush(Slice.ParseColor(spanStyle.Color!));
            foreach (Match m in Tokens.Matches(span.Text))
            {
                var token = m.Value;
                if (token.EndsWith("\n"))
                {
                    lines.Add([]);
                    used = 0;
                    continue;
                }
                var run = new Run(token, font, brush);
                if (used > 0 && used + run.Width > width)
                {
                    if (token[0] == ' ') continue;
                    lines.Add([]);
                    used = 0;
                }
                // A word wider than the whole box is broken between characters.
                while (run.Width > width && token.Length > 1)
                {
                    var n = token.Length - 1;
                    while (n > 1 && Measure(token.Substring(0, n), font) > width) n--;
                    lines[lines.Count - 1].Add(new Run(token.Substring(0, n), font, brush));
                    lines.Add([]);
                    used = 0;
                    run = new Run(token = token.Substring(n), font, brush);
                }
                lines[lines.Count - 1].Add(run);
                used += run.Width;
            }
        }

        return lines.Select(line =>
        {
            while (line.Count > 0 && line[line.Count - 1].Text.Trim().Length == 0) line.RemoveAt(line.Count - 1);
            var lineWidth = line.Sum(r => r.Width);
            var height = line.Count == 0 ? firstFont.GetHeight() : line.Max(r => r.Font.GetHeight());
            return new Slice(height, (g, box) =>
            {
                var x = box.X + (box.Width - lineWidth) * align;
                foreach (var run in line)
                {
                    g.DrawString(run.Text, run.Font, run.Brush, x, box.Y, XStringFormats.TopLeft);
                    x += run.Width;
                }
            });
        }).ToList();
    }

    static XFont Font(TextStyle style)
    {
        var key = ((double)style.Size!, style.Bold == true);
        if (!Fonts.TryGetValue(key, out var font))
            Fonts[key] = font = new XFont(Family, key.Item1, key.Item2 ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
        return font;
    }

    static double Measure(string text, XFont font) => Measurer.MeasureString(text, font).Width;
}
