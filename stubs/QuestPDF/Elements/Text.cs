// Stand-in for QuestPDF written from the plug-in's calls; the layout is handed on to PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class TextSpan
{
    public string Value { get; init; }

    /// <summary>True when the span prints the current page number instead of <see cref="Value"/>.</summary>
    public bool IsPageNumber { get; init; }

    public Func<TextStyle, TextStyle> Style { get; set; } = style => style;
}

/// <summary>Spans laid out as words that wrap at the box width; a word wider than the box is split.</summary>
internal sealed class Text : Element
{
    private const double Tolerance = 0.01;

    private sealed record Piece(string Value, XFont Font, string Color, double X, double Width);

    private sealed record Line(List<Piece> Pieces, double Width, double Height);

    public List<TextSpan> Spans { get; } = new();

    public override XSize Measure(RenderContext context, TextStyle style, double width)
    {
        var lines = Layout(context, style, width);
        return new XSize(lines.Count == 0 ? 0 : lines.Max(line => line.Width), lines.Sum(line => line.Height));
    }

    public override void Draw(RenderContext context, TextStyle style, XRect box)
    {
        var y = box.Y;
        foreach (var line in Layout(context, style, box.Width))
        {
            foreach (var piece in line.Pieces)
                context.Graphics.DrawString(piece.Value, piece.Font, new XSolidBrush(Colors.Parse(piece.Color)),
                    box.X + piece.X, y, XStringFormats.TopLeft);
            y += line.Height;
        }
    }

    private List<Line> Layout(RenderContext context, TextStyle style, double width)
    {
        var lines = new List<Line>();
        var pieces = new List<Piece>();
        double x = 0, lineWidth = 0, lineHeight = 0;

        void Break()
        {
            lines.Add(new Line(pieces, lineWidth, lineHeight));
            pieces = new List<Piece>();
            x = lineWidth = lineHeight = 0;
        }

        foreach (var span in Spans)
        {
            var spanStyle = span.Style(style);
            var font = Fonts.Get(spanStyle);
            var value = span.IsPageNumber ? context.PageNumber.ToString() : span.Value ?? string.Empty;
            var paragraphs = value.Replace("\r", string.Empty).Split('\n');
            for (var index = 0; index < paragraphs.Length; index++)
            {
                if (index > 0)
                    Break();
                lineHeight = Math.Max(lineHeight, font.GetHeight());

                foreach (var word in Words(paragraphs[index]))
                {
                    var trimmed = word.TrimEnd();
                    var wordWidth = Width(context, trimmed, font);
                    if (x > 0 && x + wordWidth > width + Tolerance)
                        Break();
                    lineHeight = Math.Max(lineHeight, font.GetHeight());

                    var rest = word;
                    while (x == 0 && rest.Length > 1 && Width(context, rest.TrimEnd(), font) > width + Tolerance)
                    {
                        var fit = 1;
                        while (fit < rest.Length - 1 && Width(context, rest[..(fit + 1)], font) <= width + Tolerance)
                            fit++;
                        var part = rest[..fit];
                        var partWidth = Width(context, part, font);
                        pieces.Add(new Piece(part, font, spanStyle.Color, 0, partWidth));
                        lineWidth = partWidth;
                        Break();
                        lineHeight = font.GetHeight();
                        rest = rest[fit..];
                    }

                    pieces.Add(new Piece(rest, font, spanStyle.Color, x, Width(context, rest, font)));
                    lineWidth = x + Width(context, rest.TrimEnd(), font);
                    x += Width(context, rest, font);
                }
            }
        }

        if (pieces.Count > 0)
            Break();
        return lines;
    }

    /// <summary>Splits after each run of spaces, so every word keeps its trailing spaces.</summary>
    private static IEnumerable<string> Words(string value)
    {
        var start = 0;
        for (var index = 1; index <= value.Length; index++)
        {
            if (index == value.Length || (value[index] != ' ' && value[index - 1] == ' '))
            {
                yield return value[start..index];
                start = index;
            }
        }
    }

    private static double Width(RenderContext context, string value, XFont font) =>
        value.Length == 0 ? 0 : context.Measure.MeasureString(value, font).Width;
}

internal static class Fonts
{
    /// <summary>
    /// Fonts are picked by size and boldness only, so every span uses the stub resolver's single
    /// family and no italic face; QuestPDF also applies font family and italic settings.
    /// </summary>
    private static readonly Dictionary<(double Size, bool Bold), XFont> Cache = new();

    public static XFont Get(TextStyle style)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue((style.Size, style.IsBold), out var font))
            {
                font = new XFont(FontResolver.FamilyName, style.Size, style.IsBold ? XFontStyle.Bold : XFontStyle.Regular,
                    new XPdfFontOptions(PdfFontEncoding.Unicode));
                Cache[(style.Size, style.IsBold)] = font;
            }

            return font;
        }
    }
}

internal static class Colors
{
    /// <summary>Parses "#RRGGBB".</summary>
    public static XColor Parse(string hex)
    {
        // Only six-digit "#RRGGBB" is read here, with full opacity. QuestPDF also accepts other
        // hex forms, such as "#AARRGGBB".
        var value = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
    }
}
