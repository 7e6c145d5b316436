// Stand-in for QuestPDF written from the plug-in's calls; the layout is handed on to PdfSharpCore.
namespace QuestPDF.Infrastructure;

/// <summary>A slot that holds exactly one element; the extension methods in QuestPDF.Fluent fill it.</summary>
public interface IContainer
{
}

/// <summary>An immutable text style: size in points, bold or not, and a "#RRGGBB" colour.</summary>
public sealed class TextStyle
{
    internal static readonly TextStyle Default = new(12, false, "#000000");

    internal TextStyle(double size, bool isBold, string color)
    {
        Size = size;
        IsBold = isBold;
        Color = color;
    }

    internal double Size { get; }

    internal bool IsBold { get; }

    internal string Color { get; }

    /// <summary>Sets the font size in points.</summary>
    public TextStyle FontSize(float size) => new(size, IsBold, Color);

    /// <summary>Uses the bold face (the only heavier face the stand-in has).</summary>
    public TextStyle SemiBold() => new(Size, true, Color);

    internal TextStyle Bold() => new(Size, true, Color);

    internal TextStyle WithColor(string color) => new(Size, IsBold, color);
}
