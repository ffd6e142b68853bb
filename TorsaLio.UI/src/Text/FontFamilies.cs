using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;

namespace TorsaLio.Text;

/// <summary>
/// The font names the editor offers: the ones installed on this machine, and the ones this
/// program brings with it — and <see cref="Resolve"/>, the mapping a name goes through
/// before anything is drawn with it. A name that is neither installed nor bundled is drawn
/// in its metric twin, else in the fallback family.
/// </summary>
public static class FontFamilies
{
    /// <summary>
    /// Built on first read. BundledFolderIsReady drops it so newly seeded faces reach the menu.
    /// </summary>
    private static List<string>? _names;

    /// <summary>
    /// Names are matched ignoring case, so "arial" and "Arial" share one cached family. Entries
    /// stay until BundledFolderIsReady clears them.
    /// </summary>
    private static readonly Dictionary<string, FontFamily> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string>? _bundled;

    /// <summary>The installed families and the bundled ones, sorted, without duplicates.</summary>
    public static IReadOnlyList<string> Names
    {
        get
        {
            if (_names is null)
            {
                // A case-blind set removes a bundled name the system already listed. The spelling
                // added first is kept, so an installed family's own spelling wins.
                var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var family in FontManager.Current.SystemFonts) names.Add(family.Name);
                }
                catch
                {
                    // A platform that cannot list its typefaces offers the bundled ones only.
                }
                foreach (var family in Bundled) names.Add(family);
                _names = names.ToList();
            }
            return _names;
        }
    }

    /// <summary>
    /// The families of the typefaces brought with this program
    /// (<see cref="PdfWriter.EnsureFonts"/>).
    /// </summary>
    public static IReadOnlySet<string> Bundled =>
        _bundled ??= new HashSet<string>(
            PdfWriter.EnsureFonts().BundledFamilies, StringComparer.OrdinalIgnoreCase);

    public static FontFamily Resolve(string? name)
    {
        // Null, empty or whitespace-only names get the default family and are never cached.
        if (string.IsNullOrWhiteSpace(name)) return FontFamily.Default;
        if (Cache.TryGetValue(name, out var f)) return f;

        // The choice is made once per name. Setting DeviceAnswersTo or DeviceNamesAreAliases later
        // does not touch names already cached until the cache is cleared.
        var (drawn, bundled) = DrawnAs(name);

        // A bundled face is addressed through the application's bundled-font key.
        f = bundled ? new FontFamily($"{App.BundledFontKey}#{drawn}") : new FontFamily(drawn);
        Cache[name] = f;
        return f;
    }

    /// <summary>
    /// The face <see cref="Resolve"/> gives a name, and whether that face is one of the
    /// typefaces <see cref="PdfWriter.EnsureFonts"/> brought.
    /// </summary>
    public static (string DrawnAs, bool BundledFace) DrawnAs(string name)
    {
        var fonts = PdfWriter.EnsureFonts();

        // A typeface the machine has answers for under its own name.
        bool system = DeviceAnswersTo?.Invoke(name)
                      ?? Names.Contains(name, StringComparer.OrdinalIgnoreCase);

        // Where the device's names are aliases of one typeface, its answer is not trusted
        // for a name that has a bundled metric twin: the twin is drawn instead.
        if (FontFamilies.DeviceNamesAreAliases
            && system
            && !fonts.HasFamily(name)
            && fonts.TwinOf(name) is not null)
            system = false;

        string drawn;
        // The bundled list is checked first, so a bundled face wins over an installed face of the
        // same name.
        if (FontFamilies.Bundled.Contains(name))                // bundled name: the bundled face
            drawn = name;
        else if (fonts.HasFamily(name) || system)               // a bundled, or installed, face
            drawn = name;
        else                                                    // its metric twin, else the fallback
            drawn = fonts.TwinOf(name) ?? fonts.FallbackFamily;

        // Bundled is judged on the face drawn, not the name asked for. A name drawn as a bundled
        // twin reports true, and a fallback family that is not bundled reports false.
        return (drawn, FontFamilies.Bundled.Contains(drawn));
    }

    /// <summary>
    /// Asks the device whether it answers for a name, before falling back to
    /// <see cref="Names"/>. Set by the app shell where the platform can say so.
    /// </summary>
    public static Func<string, bool>? DeviceAnswersTo { get; set; }

    /// <summary>
    /// The folder of bundled typefaces has been seeded: when it brought new faces, or the
    /// bundled list was read empty before, the bundled list, the name list and every cached
    /// <see cref="Resolve"/> are dropped so they are read afresh.
    /// </summary>
    public static void BundledFolderIsReady()
    {
        try
        {
            // Only where the fonts have already been indexed this run.
            var fonts = PdfWriter.FontsIfIndexed;
            if (fonts is null) return;

            int added = fonts.IndexBundledFolder();
            // Refreshes only when faces were added, or when the bundled list was read and found
            // empty. A list never read (null) also returns here when nothing was added.
            if (added <= 0 && _bundled is not { Count: 0 }) return;

            _bundled = null;                                    // read the folder afresh
            _names = null;                                      // …and the menu built from it
            // The cache must go too, or Resolve keeps handing out families chosen before the new
            // faces existed.
            Cache.Clear();
        }
        catch
        {
            // A machine where the folder cannot be indexed loses nothing from this.
        }
    }

    /// <summary>
    /// Which face each of Word's five most-used typefaces is drawn in on this machine, read
    /// from <see cref="DrawnAs"/>. The exception's type name where naming fails.
    /// </summary>
    public static string TwinReport()
    {
        try
        {
            return string.Join("; ", new[]
            {
                "Arial", "Calibri", "Cambria", "Courier New", "Times New Roman"
            }.Select(k =>
            {
                var (drawn, bundled) = DrawnAs(k);
                // A name drawn as another face gets "(?)" when that face is not bundled, for
                // example a fallback the program did not bring.
                if (!drawn.Equals(k, StringComparison.OrdinalIgnoreCase))
                    return L.T("{0} as {1}", k, drawn) + (bundled ? "" : " (?)");
                // Drawn under its own name: a bundled face is named, otherwise the device's own
                // face is credited.
                return L.T("{0} as {1}", k, bundled ? k : L.T("the device's own"));
            }));
        }
        catch (Exception e)
        {
            // Only the type name, so the About text never carries an exception message.
            return e.GetType().Name;
        }
    }

    /// <summary>
    /// Whether the platform's family names are aliases of one typeface rather than distinct
    /// typefaces; true on Android.
    /// </summary>
    public static bool DeviceNamesAreAliases { get; set; } = OperatingSystem.IsAndroid();
}
