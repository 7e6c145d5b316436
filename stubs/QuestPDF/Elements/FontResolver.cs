// Stand-in for QuestPDF written from the plug-in's calls; the layout is handed on to PdfSharpCore.
using PdfSharpCore.Fonts;

namespace QuestPDF.Elements;

/// <summary>
/// Serves one sans-serif family, regular and bold, from the TrueType files under /usr/share/fonts
/// (Debian package fonts-dejavu-core, or Liberation Sans). Every family name maps to it.
/// </summary>
internal sealed class FontResolver : IFontResolver
{
    public const string FamilyName = "Sans";

    private const string FontDirectory = "/usr/share/fonts";

    private static readonly (string Regular, string Bold)[] Candidates =
    [
        ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf"),
        ("LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf")
    ];

    private static readonly object Gate = new();

    private readonly byte[] _regular;
    private readonly byte[] _bold;

    private FontResolver()
    {
        var files = Directory.Exists(FontDirectory)
            ? Directory.EnumerateFiles(FontDirectory, "*.ttf", SearchOption.AllDirectories)
                .GroupBy(Path.GetFileName).ToDictionary(group => group.Key, group => group.First())
            : new Dictionary<string, string>();

        foreach (var (regular, bold) in Candidates)
        {
            if (files.TryGetValue(regular, out var regularPath) && files.TryGetValue(bold, out var boldPath))
            {
                _regular = File.ReadAllBytes(regularPath);
                _bold = File.ReadAllBytes(boldPath);
                return;
            }
        }

        throw new InvalidOperationException(
            $"No DejaVu Sans or Liberation Sans TrueType files under {FontDirectory}; install fonts-dejavu-core.");
    }

    public string DefaultFontName => FamilyName;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
        new(isBold ? "bold" : "regular");

    public byte[] GetFont(string faceName) => faceName == "bold" ? _bold : _regular;

    public static void Install()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is not FontResolver)
                GlobalFontSettings.FontResolver = new FontResolver();
        }
    }
}
