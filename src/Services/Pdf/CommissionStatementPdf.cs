using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Nop.Plugin.Misc.SalesCommissions.Services.Pdf;

/// <summary>
/// Renders a commission statement document with QuestPDF.
/// </summary>
internal static class CommissionStatementPdf
{
    /// <summary>
    /// Renders the document and returns its bytes. Every string in <paramref name="source"/> is
    /// already localized by the caller, so this service has no Localization dependency of its own.
    /// </summary>
    public static byte[] Render(CommissionStatementSource source)
    {
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(35);
                page.DefaultTextStyle(style => style.FontSize(9));

                // The watermark is drawn in the page foreground, so it sits on top of the header,
                // table and totals rather than behind them; an empty string is treated the same as
                // null and draws nothing.
                if (!string.IsNullOrEmpty(source.WatermarkText))
                {
                    page.Foreground()
                        .AlignCenter()
                        .AlignMiddle()
                        .Rotate(-45)
                        .Text(source.WatermarkText)
                        .FontSize(72)
                        .Bold()
                        .FontColor("#F2C4C4");
                }

                page.Header().Column(column =>
                {
                    column.Item().DefaultTextStyle(style => style.SemiBold().FontSize(16)).Text(source.Title ?? string.Empty);

                    foreach (var line in source.HeaderLines)
                        column.Item().Text(line);
                });

                page.Content().PaddingVertical(10).Column(column =>
                {
                    // With no rows the table, including its header, is skipped entirely and
                    // EmptyText is shown instead; totals still print below.
                    if (source.Rows.Count == 0)
                    {
                        column.Item().Text(source.EmptyText ?? string.Empty);
                    }
                    else
                    {
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // One relative column per header gives equal widths; each row must
                                // hold exactly ColumnHeaders.Count cells, since the table fills
                                // cells left to right and a short or long row shifts every later
                                // row.
                                for (var index = 0; index < source.ColumnHeaders.Count; index++)
                                    columns.RelativeColumn();
                            });

                            table.Header(header =>
                            {
                                foreach (var headerText in source.ColumnHeaders)
                                    header.Cell().Element(HeaderCellStyle).Text(headerText);
                            });

                            // Null cells render as empty text, so a missing value keeps its column
                            // rather than shifting later cells.
                            foreach (var row in source.Rows)
                                foreach (var cell in row)
                                    table.Cell().Element(BodyCellStyle).Text(cell ?? string.Empty);
                        });
                    }

                    // Totals are right-aligned under the table and left out entirely when the list
                    // is empty.
                    if (source.Totals.Count > 0)
                    {
                        column.Item().PaddingTop(10).AlignRight().Column(totalsColumn =>
                        {
                            foreach (var (label, value) in source.Totals)
                                totalsColumn.Item().DefaultTextStyle(style => style.SemiBold().FontSize(10)).Text($"{label}: {value}");
                        });
                    }
                });

                page.Footer().AlignCenter().DefaultTextStyle(style => style.FontSize(8)).Text(text =>
                {
                    // Only the current page number is printed, with no total page count.
                    text.CurrentPageNumber();
                });
            });
        });

        // The PDF is written into memory and copied out, so the stream can be disposed before
        // returning.
        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }

    /// <summary>Styles a table header cell.</summary>
    internal static IContainer HeaderCellStyle(IContainer cell)
    {
        return cell.DefaultTextStyle(style => style.SemiBold()).PaddingVertical(4).BorderBottom(1).BorderColor("#000000");
    }

    /// <summary>Styles a table body cell.</summary>
    internal static IContainer BodyCellStyle(IContainer cell)
    {
        return cell.BorderBottom(1).BorderColor("#e0e0e0").PaddingVertical(4);
    }
}

/// <summary>
/// Everything the document needs, already shaped into display strings, so the renderer has no
/// Localization or Data dependency and is straightforward to test in isolation.
/// </summary>
public class CommissionStatementSource
{
    /// <summary>The document title.</summary>
    public string Title { get; set; }

    /// <summary>Small header lines (store name, date range, generated-at).</summary>
    public List<string> HeaderLines { get; set; } = new();

    /// <summary>Column headers for <see cref="Rows"/>.</summary>
    public List<string> ColumnHeaders { get; set; } = new();

    /// <summary>Each row: one already-formatted string per column.</summary>
    public List<string[]> Rows { get; set; } = new();

    /// <summary>Already-formatted totals shown under the table, if any.</summary>
    public List<(string Label, string Value)> Totals { get; set; } = new();

    /// <summary>Text shown instead of a table when <see cref="Rows"/> is empty.</summary>
    public string EmptyText { get; set; }

    /// <summary>
    /// Watermark text drawn diagonally across the page, or <c>null</c> for none. Used as-is (already
    /// localized) — no HTML entity decoding happens here, since PDF text is not HTML.
    /// </summary>
    public string WatermarkText { get; set; }
}
