// Stand-in for QuestPDF written from the plug-in's calls; the layout is handed on to PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Collects the pages of a document.</summary>
public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>A document built by <see cref="Create"/> and written by <see cref="GeneratePdf"/>.</summary>
public sealed class Document
{
    private static readonly object Gate = new();

    private readonly List<PageDescriptor> _pages;

    private Document(List<PageDescriptor> pages) => _pages = pages;

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var container = new DocumentContainer();
        handler(container);
        return new Document(container.Pages);
    }

    /// <summary>Lays out every page set and writes the PDF into <paramref name="stream"/>, leaving it open.</summary>
    public void GeneratePdf(Stream stream)
    {
        // PdfSharpCore's font handling is shared process state, so one document is written at a time.
        lock (Gate)
        {
            FontResolver.Install();
            using var pdf = new PdfDocument();
            var context = new RenderContext
            {
                Measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards)
            };

            foreach (var page in _pages)
                page.Render(pdf, context);
            pdf.Save(stream, false);
        }
    }

    private sealed class DocumentContainer : IDocumentContainer
    {
        public List<PageDescriptor> Pages { get; } = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }
}

/// <summary>One page set: size, margin, default text style and its four slots.</summary>
public sealed class PageDescriptor
{
    private readonly Slot _header = new();
    private readonly Slot _content = new();
    private readonly Slot _footer = new();
    private readonly Slot _foreground = new();
    private PageSize _size = PageSizes.A4;
    private double _margin;
    private Func<TextStyle, TextStyle> _style = style => style;

    internal PageDescriptor()
    {
    }

    public void Size(PageSize size) => _size = size;

    /// <summary>Sets the same margin in points on all four sides.</summary>
    public void Margin(float value) => _margin = value;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler;

    public IContainer Header() => _header;

    public IContainer Content() => _content;

    public IContainer Footer() => _footer;

    /// <summary>Drawn over the header, content and footer of every page, inside the margins.</summary>
    public IContainer Foreground() => _foreground;

    /// <summary>Adds pages until every content block is placed; header and footer repeat on each page.</summary>
    internal void Render(PdfDocument pdf, RenderContext context)
    {
        var style = _style(TextStyle.Default);
        var width = _size.Width - 2 * _margin;
        var blocks = _content.Content.Blocks(context, style, width).ToList();
        var next = 0;

        do
        {
            context.PageNumber++;
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(_size.Width);
            page.Height = XUnit.FromPoint(_size.Height);
            using var graphics = XGraphics.FromPdfPage(page);
            context.Graphics = graphics;

            var top = _margin;
            var bottom = _size.Height - _margin;
            var headerHeight = _header.Content.Measure(context, style, width).Height;
            var footerHeight = _footer.Content.Measure(context, style, width).Height;
            _header.Content.Draw(context, style, new XRect(_margin, top, width, headerHeight));
            _footer.Content.Draw(context, style, new XRect(_margin, bottom - footerHeight, width, footerHeight));

            var y = top + headerHeight;
            var limit = bottom - footerHeight;
            var first = true;
            while (next < blocks.Count)
            {
                var block = blocks[next];
                var needed = block.Height + (block.KeepWithNext && next + 1 < blocks.Count ? blocks[next + 1].Height : 0);
                if (first && block.RepeatedHeader != null)
                    needed += block.RepeatedHeader.Height;

                // A block that does not fit moves to the next page, unless the page is still empty.
                if (!first && y + needed > limit)
                    break;

                if (first && block.RepeatedHeader != null)
                {
                    block.RepeatedHeader.Draw(context, new XRect(_margin, y, width, block.RepeatedHeader.Height));
                    y += block.RepeatedHeader.Height;
                }

                block.Draw(context, new XRect(_margin, y, width, block.Height));
                y += block.Height;
                first = false;
                next++;
            }

            _foreground.Content.Draw(context, style, new XRect(_margin, _margin, width, _size.Height - 2 * _margin));
        }
        while (next < blocks.Count);
    }
}
