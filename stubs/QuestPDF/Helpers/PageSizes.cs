// Stand-in for QuestPDF written from the plug-in's calls; the layout is handed on to PdfSharpCore.
namespace QuestPDF.Helpers;

/// <summary>A page size in points.</summary>
public readonly record struct PageSize(double Width, double Height);

/// <summary>Page sizes the plug-in asks for.</summary>
public static class PageSizes
{
    /// <summary>ISO A4 portrait (210 x 297 mm).</summary>
    public static PageSize A4 => new(595.28, 841.89);
}
