// Stand-in for QuestPDF written from the plug-in's calls; the layout is handed on to PdfSharpCore.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Fills a container with an element and returns the element's own child container.</summary>
public static class ContainerExtensions
{
    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler) =>
        Wrap(container, new StyleElement { Apply = handler });

    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Wrap(container, new Padding { Top = value, Bottom = value });

    public static IContainer PaddingTop(this IContainer container, float value) =>
        Wrap(container, new Padding { Top = value });

    public static IContainer BorderBottom(this IContainer container, float width) =>
        Wrap(container, new Border { Bottom = width });

    /// <summary>Sets the colour of the border just added ("#RRGGBB").</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is not Border border)
            throw new InvalidOperationException("BorderColor must directly follow a border call.");
        border.Color = color;
        return container;
    }

    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new Align { Horizontal = 0.5 });

    public static IContainer AlignRight(this IContainer container) => Wrap(container, new Align { Horizontal = 1 });

    public static IContainer AlignMiddle(this IContainer container) => Wrap(container, new Align { Vertical = 0.5 });

    /// <summary>Rotates the content by <paramref name="angle"/> degrees (positive is clockwise).</summary>
    public static IContainer Rotate(this IContainer container, float angle) => Wrap(container, new Rotate { Angle = angle });

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new Column();
        Place(container, column);
        handler(new ColumnDescriptor(column));
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new Table();
        Place(container, table);
        handler(new TableDescriptor(table));
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var element = new Text();
        Place(container, element);
        var span = new TextSpan { Value = text };
        element.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var element = new Text();
        Place(container, element);
        handler(new TextDescriptor(element));
    }

    private static IContainer Wrap(IContainer container, Wrapper element)
    {
        Place(container, element);
        return element.Inner;
    }

    private static void Place(IContainer container, Element element)
    {
        var slot = (Slot)container;
        if (slot.Child != null)
            throw new InvalidOperationException("This container already holds an element.");
        slot.Child = element;
    }
}

public sealed class ColumnDescriptor
{
    private readonly Column _column;

    internal ColumnDescriptor(Column column) => _column = column;

    /// <summary>Adds an item below the previous ones.</summary>
    public IContainer Item()
    {
        var slot = new Slot();
        _column.Items.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor
{
    private readonly Table _table;

    internal TableDescriptor(Table table) => _table = table;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(_table));

    /// <summary>Header cells, drawn first and again at the top of each later page the table runs onto.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(_table.HeaderCells));

    /// <summary>Adds the next body cell; cells fill the columns left to right, row by row.</summary>
    public IContainer Cell() => new TableCellDescriptor(_table.Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table _table;

    internal TableColumnsDefinitionDescriptor(Table table) => _table = table;

    /// <summary>Adds a column; all columns share the width equally.</summary>
    public void RelativeColumn() => _table.ColumnCount++;
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;

    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        _cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    private readonly Text _text;

    internal TextDescriptor(Text text) => _text = text;

    /// <summary>Prints the number of the page being drawn.</summary>
    public TextSpanDescriptor CurrentPageNumber()
    {
        var span = new TextSpan { IsPageNumber = true };
        _text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>Styles one span of text on top of the inherited style.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;

    internal TextSpanDescriptor(TextSpan span) => _span = span;

    public TextSpanDescriptor FontSize(float size) => Change(style => style.FontSize(size));

    public TextSpanDescriptor Bold() => Change(style => style.Bold());

    /// <summary>Sets the colour ("#RRGGBB").</summary>
    public TextSpanDescriptor FontColor(string color) => Change(style => style.WithColor(color));

    private TextSpanDescriptor Change(Func<TextStyle, TextStyle> change)
    {
        var previous = _span.Style;
        _span.Style = style => change(previous(style));
        return this;
    }
}
