// Stand-in for QuestPDF written from the plug-in's calls; the layout is handed on to PdfSharpCore.
// A tiny element tree: every element measures its natural size for a given width and draws itself
// into a box. Column and Table (and Padding / DefaultTextStyle around them) also split into
// blocks, the units the page loop breaks between; every other element is one unbreakable block.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class RenderContext
{
    public XGraphics Measure { get; init; }

    public XGraphics Graphics { get; set; }

    public int PageNumber { get; set; }
}

/// <summary>An unbreakable piece of content of a fixed height.</summary>
internal sealed class Block
{
    public double Height { get; init; }

    public Action<RenderContext, XRect> Draw { get; init; }

    /// <summary>The table header to draw first when this row starts a new page.</summary>
    public Block RepeatedHeader { get; init; }

    /// <summary>True for a table header, which should not be left alone at the bottom of a page.</summary>
    public bool KeepWithNext { get; init; }
}

internal sealed class Slot : IContainer
{
    public Slot(Element owner = null) => Owner = owner;

    /// <summary>The element whose child this slot is, if any.</summary>
    public Element Owner { get; }

    public Element Child { get; set; }

    public Element Content => Child ?? Empty.Instance;
}

internal abstract class Element
{
    public abstract XSize Measure(RenderContext context, TextStyle style, double width);

    public abstract void Draw(RenderContext context, TextStyle style, XRect box);

    public virtual IEnumerable<Block> Blocks(RenderContext context, TextStyle style, double width)
    {
        yield return new Block
        {
            Height = Measure(context, style, width).Height,
            Draw = (drawContext, box) => Draw(drawContext, style, box)
        };
    }
}

internal sealed class Empty : Element
{
    public static readonly Empty Instance = new();

    public override XSize Measure(RenderContext context, TextStyle style, double width) => new(0, 0);

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
    }
}

/// <summary>An element with one child slot.</summary>
internal abstract class Wrapper : Element
{
    protected Wrapper() => Inner = new Slot(this);

    public Slot Inner { get; }

    public override XSize Measure(RenderContext context, TextStyle style, double width) =>
        Inner.Content.Measure(context, style, width);

    public override void Draw(RenderContext context, TextStyle style, XRect box) =>
        Inner.Content.Draw(context, style, box);
}

internal sealed class StyleElement : Wrapper
{
    public Func<TextStyle, TextStyle> Apply { get; init; }

    public override XSize Measure(RenderContext context, TextStyle style, double width) =>
        base.Measure(context, Apply(style), width);

    public override void Draw(RenderContext context, TextStyle style, XRect box) => base.Draw(context, Apply(style), box);

    public override IEnumerable<Block> Blocks(RenderContext context, TextStyle style, double width) =>
        Inner.Content.Blocks(context, Apply(style), width);
}

internal sealed class Padding : Wrapper
{
    public double Top { get; set; }

    public double Bottom { get; set; }

    public override XSize Measure(RenderContext context, TextStyle style, double width)
    {
        var size = base.Measure(context, style, width);
        return new XSize(size.Width, size.Height + Top + Bottom);
    }

    public override void Draw(RenderContext context, TextStyle style, XRect box) =>
        base.Draw(context, style, new XRect(box.X, box.Y + Top, box.Width, Math.Max(0, box.Height - Top - Bottom)));

    public override IEnumerable<Block> Blocks(RenderContext context, TextStyle style, double width)
    {
        var blocks = Inner.Content.Blocks(context, style, width).ToList();
        if (blocks.Count == 0)
            return [new Block { Height = Top + Bottom, Draw = (_, _) => { } }];

        // The top padding goes on the first block and the bottom padding on the last one.
        blocks[0] = Grow(blocks[0], Top, 0);
        blocks[^1] = Grow(blocks[^1], 0, Bottom);
        return blocks;
    }

    private static Block Grow(Block block, double top, double bottom) => new()
    {
        Height = block.Height + top + bottom,
        RepeatedHeader = block.RepeatedHeader,
        KeepWithNext = block.KeepWithNext,
        Draw = (context, box) => block.Draw(context, new XRect(box.X, box.Y + top, box.Width, block.Height))
    };
}

/// <summary>A bottom border drawn along the lower edge of the box; it takes no space.</summary>
internal sealed class Border : Wrapper
{
    public double Bottom { get; init; }

    public string Color { get; set; } = "#000000";

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        base.Draw(context, style, box);
        var y = box.Bottom - Bottom / 2;
        context.Graphics.DrawLine(new XPen(Colors.Parse(Color), Bottom), box.Left, y, box.Right, y);
    }
}

/// <summary>Places the child at its natural size; a null factor leaves that direction filled.</summary>
internal sealed class Align : Wrapper
{
    public double? Horizontal { get; init; }

    public double? Vertical { get; init; }

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var size = base.Measure(context, style, box.Width);
        var width = Horizontal.HasValue ? Math.Min(size.Width, box.Width) : box.Width;
        var height = Vertical.HasValue ? Math.Min(size.Height, box.Height) : box.Height;
        var x = box.X + (box.Width - width) * (Horizontal ?? 0);
        var y = box.Y + (box.Height - height) * (Vertical ?? 0);
        base.Draw(context, style, new XRect(x, y, width, height));
    }
}

/// <summary>Draws the child rotated about the centre of its box (degrees, positive is clockwise).</summary>
internal sealed class Rotate : Wrapper
{
    public double Angle { get; init; }

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var state = context.Graphics.Save();
        context.Graphics.RotateAtTransform(Angle, new XPoint(box.X + box.Width / 2, box.Y + box.Height / 2));
        base.Draw(context, style, box);
        context.Graphics.Restore(state);
    }
}

internal sealed class Column : Element
{
    public List<Slot> Items { get; } = new();

    public override XSize Measure(RenderContext context, TextStyle style, double width)
    {
        double maxWidth = 0, height = 0;
        foreach (var item in Items)
        {
            var size = item.Content.Measure(context, style, width);
            maxWidth = Math.Max(maxWidth, size.Width);
            height += size.Height;
        }

        return new XSize(maxWidth, height);
    }

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var y = box.Y;
        foreach (var item in Items)
        {
            var height = item.Content.Measure(context, style, box.Width).Height;
            item.Content.Draw(context, style, new XRect(box.X, y, box.Width, height));
            y += height;
        }
    }

    public override IEnumerable<Block> Blocks(RenderContext context, TextStyle style, double width) =>
        Items.SelectMany(item => item.Content.Blocks(context, style, width));
}

/// <summary>Equal-width columns filled with cells left to right, one block per row.</summary>
internal sealed class Table : Element
{
    public int ColumnCount { get; set; }

    public List<Slot> HeaderCells { get; } = new();

    public List<Slot> Cells { get; } = new();

    public override XSize Measure(RenderContext context, TextStyle style, double width) =>
        new(width, Blocks(context, style, width).Sum(block => block.Height));

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var y = box.Y;
        foreach (var block in Blocks(context, style, box.Width))
        {
            block.Draw(context, new XRect(box.X, y, box.Width, block.Height));
            y += block.Height;
        }
    }

    public override IEnumerable<Block> Blocks(RenderContext context, TextStyle style, double width)
    {
        if (ColumnCount == 0)
            yield break;

        var header = HeaderCells.Count > 0 ? Row(HeaderCells, context, style, width, null, true) : null;
        if (header != null)
            yield return header;

        for (var start = 0; start < Cells.Count; start += ColumnCount)
            yield return Row(Cells.Skip(start).Take(ColumnCount).ToList(), context, style, width, header, false);
    }

    private Block Row(List<Slot> cells, RenderContext context, TextStyle style, double width, Block header, bool isHeader)
    {
        var cellWidth = width / ColumnCount;
        var height = cells.Max(cell => cell.Content.Measure(context, style, cellWidth).Height);
        return new Block
        {
            Height = height,
            RepeatedHeader = header,
            KeepWithNext = isHeader,
            Draw = (drawContext, box) =>
            {
                for (var index = 0; index < cells.Count; index++)
                    cells[index].Content.Draw(drawContext, style,
                        new XRect(box.X + index * cellWidth, box.Y, cellWidth, height));
            }
        };
    }
}
