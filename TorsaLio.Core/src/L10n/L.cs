using System.Reflection;
using System.Text;

namespace TorsaLio.L10n;

/// <summary>
/// The one place a user-visible string is looked up. Every string the application shows says
/// <c>L.T("English")</c>, and a string the catalogue in force does not have is shown in English.
/// </summary>
public static class L
{
    /// <summary>
    /// Catalogues are cached by tag, case-insensitively, and read and written only under _lock.
    /// </summary>
    private static readonly Dictionary<string, Catalog> _loaded = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();
    private static Catalog? _catalog;

    /// <summary>The primary tag of the language in force: "en", "de", "fr" and so on.</summary>
    public static string Language { get; private set; } = "en";

    /// <summary>The tag the writer asked for, which may be more specific than the language: "en-us"; empty for the system's.</summary>
    public static string Requested { get; private set; } = "";

    /// <summary>The culture for formatting numbers: the current one where it matches the language in force, otherwise the language's own.</summary>
    public static System.Globalization.CultureInfo Culture
    {
        get
        {
            System.Globalization.CultureInfo current;
            try { current = System.Globalization.CultureInfo.CurrentCulture; }
            catch { current = System.Globalization.CultureInfo.InvariantCulture; }
            // With no explicit request, or when the current culture already has the language in
            // force, the current culture is used. This keeps the writer's own regional number
            // format.
            if (Requested.Length == 0 || current.TwoLetterISOLanguageName.Equals(Language, StringComparison.OrdinalIgnoreCase))
                return current;
            // The requested culture, where one exists in the runtime; English picks its region by whether
            // the catalogue in force is a variant.
            var tag = Language switch { "en" => IsVariant ? "en-US" : "en-GB", "de" => "de-DE", "fr" => "fr-FR",
                "es" => "es-ES", "it" => "it-IT", "nl" => "nl-NL", "pl" => "pl-PL", "pt" => "pt-PT", _ => Language };
            // An unknown tag makes GetCultureInfo throw, and the current culture is used instead.
            try { return System.Globalization.CultureInfo.GetCultureInfo(tag); }
            catch { return current; }
        }
    }

    /// <summary>
    /// Whether <see cref="T(string)"/> and <see cref="Tn"/> remember the strings the catalogue does not have.
    /// </summary>
    public static bool Record { get; set; }

    /// <summary>The strings shown this session that the catalogue did not have.</summary>
    public static IReadOnlyCollection<string> Misses { get { lock (_lock) return _misses.ToList(); } }

    public static void ClearMisses() { lock (_lock) _misses.Clear(); }
    private static readonly HashSet<string> _misses = new(StringComparer.Ordinal);

    /// <summary>
    /// The languages with catalogues, <c>en</c> first and then the English variants, each as its tag and
    /// its name in that language.
    /// </summary>
    public static IReadOnlyList<(string Tag, string Name)> Available()
    {
        var tags = new List<(string, string)> { ("en", NativeName("en")) };
        // OrderBy is stable, so the en- variants come first and the other tags keep their resource
        // order.
        foreach (var tag in CatalogTags().OrderBy(t => t.StartsWith("en-") ? 0 : 1))
            tags.Add((tag, NativeName(tag)));
        return tags;
    }

    /// <summary>
    /// Whether a tag names a regional variant of its language rather than the language itself: <c>en-us</c>
    /// is a variant of <c>en</c>. The two-letter tags are the languages, the hyphenated ones the variants.
    /// </summary>
    public static bool IsVariantTag(string tag) => tag.Contains('-');

    /// <summary>
    /// Whether the catalogue in force is a regional variant of its language rather than the language itself.
    /// </summary>
    public static bool IsVariant => _catalog is not null && IsVariantTag(_catalog.Tag);

    /// <summary>
    /// The tag of the catalogue in force: the variant's own tag for a variant, otherwise the language.
    /// </summary>
    public static string InForceTag => IsVariant ? _catalog!.Tag : Language;

    /// <summary>
    /// The language chooser's entries, top to bottom: following the system first, then each language with
    /// a catalogue, the one asked for marked as selected.
    /// </summary>
    public static IReadOnlyList<(string Tag, string Caption, bool Selected)> MenuEntries()
    {
        // The empty tag means following the system. It is selected when nothing has been
        // requested.
        var entries = new List<(string, string, bool)> { ("", T("The system's language"), Requested.Length == 0) };
        foreach (var (tag, name) in Available())
            entries.Add((tag, name, Requested.Equals(tag, StringComparison.OrdinalIgnoreCase)));
        return entries;
    }

    /// <summary>
    /// The language chooser's caption: "Language" first, then the same word in each language there is a
    /// catalogue for, each word once — so someone reading any of them can find where to change it.
    /// </summary>
    public static string PickerCaption()
    {
        var words = new List<string> { "Language" };
        foreach (var (tag, _) in Available())
        {
            var word = tag switch
            {
                "de" => "Sprache",
                "fr" => "Langue",
                "es" => "Idioma",
                "it" => "Lingua",
                "nl" => "Taal",
                "pl" => "Język",
                "pt" => "Idioma",
                "sv" => "Språk",
                "da" => "Sprog",
                "cs" => "Jazyk",
                _ => null,
            };
            // "es" and "pt" share "Idioma", so it is added only once.
            if (word is not null && !words.Contains(word)) words.Add(word);
        }
        return string.Join(" · ", words);
    }

    /// <summary>
    /// Whether the reader's own display language is one we have no catalogue for. English doesn't count,
    /// because <see cref="T(string)"/> already shows the text in English.
    /// </summary>
    public static bool DisplayLanguageUnserved()
    {
        try
        {
            var ctag = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // Only a catalogue for the bare language counts, so a regional catalogue alone leaves
            // the language unserved. An empty name, as the invariant culture gives, returns false.
            return ctag != "en" && ctag.Length > 0 && !CatalogTags().Contains(ctag);
        }
        catch { return false; }
    }

    /// <summary>
    /// A language as it names itself. The known languages are named here; any other gets the runtime's
    /// native name, capitalised, or the tag itself where the runtime has none.
    /// </summary>
    public static string NativeName(string tag)
    {
        var name = tag.ToLowerInvariant() switch
        {
            "en" => CatalogTags().Contains("en-us") ? "English (UK)" : "English",
            "en-us" => "English (US)",
            "de" => "Deutsch",
            "fr" => "Français",
            "es" => "Español",
            "it" => "Italiano",
            "nl" => "Nederlands",
            "pl" => "Polski",
            "pt" => "Português",
            "sv" => "Svenska",
            "da" => "Dansk",
            "nb" => "Norsk bokmål",
            "fi" => "Suomi",
            "cs" => "Čeština",
            "el" => "Ελληνικά",
            "hu" => "Magyar",
            "ro" => "Română",
            "tr" => "Türkçe",
            "uk" => "Українська",
            "ru" => "Русский",
            _ => null,
        };
        if (name is not null) return name;
        try
        {
            var n = System.Globalization.CultureInfo.GetCultureInfo(tag).NativeName;
            // GetCultureInfo throws for an unknown tag, which falls to the catch and returns the
            // tag.
            return string.IsNullOrWhiteSpace(n) ? tag : char.ToUpper(n[0]) + n[1..];
        }
        catch { return tag; }
    }

    /// <summary>
    /// A language the way someone reads it — "English", "German", "British English" — in the language
    /// the program SPEAKS rather than in the language itself, so that a picker of languages reads as one
    /// column instead of switching script for every entry. A language the runtime doesn't name falls back
    /// on the tag itself.
    /// </summary>
    public static string LanguageName(string tag)
    {
        try
        {
            var c = System.Globalization.CultureInfo.GetCultureInfo(tag);
            // In English the runtime's EnglishName is used directly. Any other language reads
            // DisplayName under the interface culture.
            return Language == "en" ? c.EnglishName : Capital(UnderInterface(() => c.DisplayName) ?? c.EnglishName);
        }
        catch { return tag; }
    }

    /// <summary>
    /// A region the way a chooser reads it — "France", "Germany" — rather than by its code. Translated into
    /// the program's own language; in English, or where the runtime won't answer, the English name, and
    /// failing that the region's code.
    /// </summary>
    public static string RegionName(System.Globalization.RegionInfo r)
    {
        try
        {
            return Language == "en" ? r.EnglishName : Capital(UnderInterface(() => r.DisplayName) ?? r.EnglishName);
        }
        catch { return r.Name; }
    }

    /// <summary>
    /// Reads a name from the runtime with the interface culture set to the program's own language, and
    /// restores the interface culture at once afterwards; null where the read fails or comes back blank.
    /// </summary>
    private static string? UnderInterface(Func<string> read)
    {
        var runtime = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            // Culture can be in another language when nothing was requested. In that case the
            // language's bare culture is used instead.
            var c = Culture;
            if (!c.TwoLetterISOLanguageName.Equals(Language, StringComparison.OrdinalIgnoreCase))
                c = System.Globalization.CultureInfo.GetCultureInfo(Language);
            System.Globalization.CultureInfo.CurrentUICulture = c;
            var text = read();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch { return null; }
        finally { try { System.Globalization.CultureInfo.CurrentUICulture = runtime; } catch { } }
    }

    /// <summary>
    /// Capitalisation uses Culture, so the first letter follows the language's own casing rules.
    /// </summary>
    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], Culture) + s[1..];

    /// <summary>
    /// The tags the embedded catalogues cover, lower case: "de", "en-us" and so on.
    /// </summary>
    private static IEnumerable<string> CatalogTags()
    {
        var assembly = typeof(L).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
            if (name.EndsWith(".po", StringComparison.OrdinalIgnoreCase))
            {
                // Take what follows the last dot or slash, with the extension dropped.
                var bare = name[..^3];
                var cut = Math.Max(bare.LastIndexOf('.'), bare.LastIndexOf('/'));
                yield return (cut < 0 ? bare : bare[(cut + 1)..]).ToLowerInvariant();
            }
    }

    /// <summary>
    /// Loads a catalogue by tag — the bare language or a regional variant — reading the embedded
    /// resource; null where there is none.
    /// </summary>
    public static Catalog? Load(string tag)
    {
        lock (_lock)
        {
            // Only catalogues that are found are cached, so a tag with no resource rescans the
            // names on every call.
            if (_loaded.TryGetValue(tag, out var c)) return c;
            var assembly = typeof(L).Assembly;
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("/" + tag + ".po", StringComparison.OrdinalIgnoreCase)
                                  || n.EndsWith("." + tag + ".po", StringComparison.OrdinalIgnoreCase));
            if (name is null) return null;
            using var s = assembly.GetManifestResourceStream(name)!;
            using var r = new StreamReader(s, Encoding.UTF8);
            return _loaded[tag] = Catalog.Parse(r.ReadToEnd(), tag);
        }
    }

    /// <summary>
    /// The embedded English template, the <c>.pot</c>; null where there is none.
    /// </summary>
    public static Catalog? Template()
    {
        // The template is not cached and is parsed again on each call.
        var assembly = typeof(L).Assembly;
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("/en.pot", StringComparison.OrdinalIgnoreCase)
                              || n.EndsWith(".en.pot", StringComparison.OrdinalIgnoreCase));
        if (name is null) return null;
        using var s = assembly.GetManifestResourceStream(name)!;
        using var r = new StreamReader(s, Encoding.UTF8);
        return Catalog.Parse(r.ReadToEnd(), "en");
    }

    /// <summary>Raised whenever the language changes, so that screens hold no language state.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Chooses the language: a tag as the runtime gives one ("en-GB", "en-us", "de_DE", "en"), or empty
    /// for the runtime's own interface language. The regional catalogue is used where one exists; otherwise
    /// the language's own, and English where even that is absent.
    /// </summary>
    public static string SetLanguage(string requested)
    {
        Requested = requested?.Trim() ?? "";
        var tag = Requested;
        if (tag.Length == 0)
        {
            // The invariant culture's name is empty, which falls to "en" below.
            try { tag = System.Globalization.CultureInfo.CurrentUICulture.Name; }
            catch { tag = "en"; }
            if (tag.Length == 0) tag = "en";
        }
        // Underscores and case are normalised first. For example, "de_DE" gives "de-de" with
        // primary "de".
        var full = tag.Replace('_', '-').ToLowerInvariant();
        var primary = full.Split('-')[0];

        Catalog? c = null;
        // A variant loads only when its own catalogue exists; otherwise its language's catalogue
        // is used. English never loads one, because the English text is the source.
        if (IsVariantTag(full) && CatalogTags().Contains(full))
            c = Load(full);
        else if (primary != "en" && primary.Length > 0)
            c = Load(primary);

        // English is in force whenever no catalogue was found, even for a requested language.
        var lang = c is null ? "en" : primary;
        // Catalogues are cached, so choosing the same tag again gives the same instance and raises
        // nothing.
        bool changed = lang != Language || !ReferenceEquals(c, _catalog);
        _catalog = c;
        Language = lang;
        // Handler exceptions are swallowed. A throwing handler still stops the handlers after it
        // from running.
        if (changed) { try { Changed?.Invoke(); } catch { } }
        return Language;
    }

    /// <summary>
    /// Puts a catalogue in force directly under the given tag; a null catalogue returns to English.
    /// </summary>
    public static void UseCatalog(Catalog? catalog, string tag)
    {
        _catalog = catalog;
        Language = catalog is null ? "en" : tag;
        // Requested is cleared for English, so Culture follows the current culture.
        Requested = Language == "en" ? "" : tag;
        // Unlike SetLanguage, this raises Changed on every call.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Marks a string that must be extracted but deliberately never translated: a brand name, a file
    /// extension, a typographic symbol. It is a plain identity, and exists only so that the extractor
    /// can distinguish an uncatalogued string from one that should never be translated.
    /// </summary>
    public static string N(string english) => english;

    public static string T(string english)
    {
        // Null or empty is returned as is, with no lookup and nothing recorded.
        if (string.IsNullOrEmpty(english)) return english;
        var cat = _catalog;
        // With no catalogue, the string is still recorded as a miss when Record is on.
        if (cat is null) { if (Record) Miss(english); return Shortcuts.Say(english); }
        var s = cat.Get(english);
        if (s is null) { if (Record) Miss(english); return Shortcuts.Say(english); }
        return Shortcuts.Say(s);
    }

    /// <summary>Marks a string with its context for extraction, distinguishing homographs, without translating it: "May" the month, "May" the permission.</summary>
    public static string NC(string context, string english) => english;

    public static string C(string context, string english)
    {
        if (string.IsNullOrEmpty(english)) return english;
        var cat = _catalog;
        // Contextual lookups are never recorded as misses.
        if (cat is null) return Shortcuts.Say(english);
        // Context and text are joined by U+0004, as gettext keys a msgctxt entry.
        var key = context + "\u0004" + english;
        return Shortcuts.Say(cat.Get(key) ?? english);
    }

    /// <summary>Translates in context, with formatting.</summary>
    public static string C(string context, string english, params object[] args)
    {
        var s = C(context, english);
        // A translation whose placeholders don't fit the arguments falls back to formatting the
        // English, and then to the raw English.
        try { return string.Format(Culture, s, args); }
        catch (FormatException) { try { return string.Format(Culture, english, args); } catch { return english; } }
    }

    /// <summary>
    /// Translates with formatting, from one catalogue of plural FORMS: a language's own plural rule
    /// picks the form by the number, so "one file" and "15 files" have different writing of the same
    /// word. The number is the first format argument. A string the catalogue lacks is its English,
    /// pluralised the same way.
    /// </summary>
    public static string Tn(int n, string one, string many, params object[] args)
    {
        var cat = _catalog;
        string s;
        // Without a catalogue, only exactly 1 takes the singular; 0 takes the plural.
        if (cat is null) { s = n == 1 ? one : many; }
        else
        {
            // Plural entries are keyed by the English singular.
            var forms = cat.GetPlural(one);
            if (forms is null)
            {
                if (Record) Miss(one);
                s = n == 1 ? one : many;
            }
            else
            {
                // The index is clamped to the last form when the rule gives more forms than the
                // catalogue holds.
                var i = Math.Min(cat.PluralIndex(n), forms.Length - 1);
                // An empty form falls back to the English form for n.
                s = string.IsNullOrEmpty(forms[i]) ? (n == 1 ? one : many) : forms[i];
            }
        }
        s = Shortcuts.Say(s);
        var all = new object[args.Length + 1];
        // n becomes {0}, so the caller's arguments start at {1}. For example, Tn(3, "{0} file",
        // "{0} files") gives "3 files".
        all[0] = n;
        Array.Copy(args, 0, all, 1, args.Length);
        try { return string.Format(Culture, s, all); }
        catch (FormatException) { return string.Format(Culture, n == 1 ? one : many, all); }
    }

    /// <summary>Translates with formatting, as <c>string.Format</c> over <see cref="Culture"/>.</summary>
    public static string T(string english, params object[] args)
    {
        var s = T(english);
        // This uses the same fallback as C: the English formatted, then the English raw.
        try { return string.Format(Culture, s, args); }
        catch (FormatException) { try { return string.Format(Culture, english, args); } catch { return english; } }
    }

    /// <summary>
    /// Misses may be read from another thread, so the set is written under the lock.
    /// </summary>
    private static void Miss(string s) { lock (_lock) _misses.Add(s); }
}
