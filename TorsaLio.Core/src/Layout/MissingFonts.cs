using TorsaLio.L10n;

namespace TorsaLio.Layout;

/// <summary>
/// The font families a layout uses that are not installed, each with the family its letters are
/// shown in instead, and the warning that tells the user so.
/// </summary>
public static class MissingFonts
{
    /// <param name="Asked">The family the document names.</param>
    /// <param name="Shown">The family the letters are shown in instead.</param>
    /// <param name="Twin">Whether the shown family is the asked one's metric twin, which keeps
    /// the widths and heights of its letters.</param>
    public readonly record struct Entry(string Asked, string Shown, bool Twin);

    /// <summary>The distinct families the layout's spans use that are not installed, in the order
    /// they first appear. Where no resolver is given, a new one is made.</summary>
    public static IReadOnlyList<Entry> In(DocumentLayout layout,
        TorsaLio.Io.Pdf.FontFileResolver? resolver = null)
    {
        resolver ??= new TorsaLio.Io.Pdf.FontFileResolver();
        // Families are compared ignoring case, so "Arial" and "arial" are checked and listed once.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var found = new List<Entry>();

        foreach (PageLayout page in layout.Pages)
            foreach (LineBox box in page.Lines)
                foreach (PositionedSpan span in box.Line.Spans)
                {
                    string family = span.Format.FontFamily;
                    // Blank names are skipped. The set records installed families too, so each
                    // family asks the resolver only once.
                    if (string.IsNullOrWhiteSpace(family) || !seen.Add(family)) continue;
                    if (For(family, resolver) is Entry entry) found.Add(entry);
                }

        return found;
    }

    /// <summary>The entry for a family, or none where the resolver finds the family itself.</summary>
    public static Entry? For(string family, TorsaLio.Io.Pdf.FontFileResolver resolver)
    {
        string shown = resolver.ResolvedFamily(family);
        // The resolver returning the same name, ignoring case, means the family is installed and
        // gets no entry.
        if (string.Equals(shown, family, System.StringComparison.OrdinalIgnoreCase)) return null;
        // A metric twin takes precedence over the resolver's ordinary choice.
        if (resolver.TwinOf(family) is { } twin) return new Entry(family, twin, true);

        // The shown family is resolved again, and the entry names what that family itself resolves
        // to.
        string about = resolver.ResolvedFamily(shown);
        return new Entry(family, about, false);
    }

    /// <summary>
    /// Android and iOS are worded "device"; every other system is worded "computer".
    /// </summary>
    private static bool OnAPhone => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>The entries as the review words them, one sentence each, in display order.</summary>
    public static string Describe(IReadOnlyList<Entry> entries)
    {
        // An empty list gives the empty string, not a sentence.
        if (entries.Count == 0) return "";

        var sentences = new List<string>();
        foreach (Entry entry in entries) sentences.Add(entry.Twin
            ? OnAPhone
                ? L.T("“{0}” is not installed on this device; it is shown in “{1}”, which shares its widths and heights, so the lines and the pages stand where they would.", entry.Asked, entry.Shown)
                : L.T("“{0}” is not installed on this computer; it is shown in “{1}”, which shares its widths and heights, so the lines and the pages stand where they would.", entry.Asked, entry.Shown)
            : OnAPhone
                ? L.T("“{0}” is not installed on this device; it is shown in “{1}”, so its lines and pages may differ from the original.", entry.Asked, entry.Shown)
                : L.T("“{0}” is not installed on this computer; it is shown in “{1}”, so its lines and pages may differ from the original.", entry.Asked, entry.Shown));

        // Sentences are joined by single spaces into one paragraph, in the order of the entries.
        return string.Join(" ", sentences);
    }
}
