namespace TorsaLio.Publishing;

/// <summary>
/// The eBook stores an export can be shaped for. Each store has one set of rules; the same
/// document can be shaped for any of them.
/// </summary>
public enum EbookStore
{
    /// <summary>
    /// Any comes first, so a default or zeroed EbookStore means no named store. For and
    /// FromDestination also fall back to it.
    /// </summary>
    Any,
    Kindle,
    Kobo,
    GooglePlay,
    Nook,
    AppleBooks,
}

/// <summary>
/// One set of store rules. They differ as policy, so the eBook builder states the chosen set of
/// rules rather than branching all over the pipeline.
/// </summary>
public sealed record EbookStoreRules(
    EbookStore Store,
    bool CoverPage,          // we emit the page ourselves (no Kindle)
    bool Landmarks,          // written for the store's own conversion (Kindle)
    Io.PicturePolicy DefaultPictures, // the picture policy used for the store
    long MaxImagePixels,     // 0 = no limit
    int CoverMinWidthOrHeight, // a cover must be at least this large on one side (0 = no opinion)
    int CoverMinShortSide,     // a cover's short side must be at least this large (0 = no opinion)
    bool GifCoverRefused,      // a GIF cover is not accepted
    bool WantsIsbn,            // its own field for the ISBN
    bool PlainFileName,        // its uploader mangles odd characters
    long MaxFileBytes,         // 0 = no published limit stated
    int MaxHtmlFiles,          // 0 = no limit
    bool WantsPublisher = false) // only Nook asks for it
{
    /// <summary>
    /// No named store: nothing checked, a cover page of our own, and pictures as for the screen.
    /// </summary>
    public static readonly EbookStoreRules Any = new(EbookStore.Any, true, false, Io.PicturePolicy.Screen, 0, 0, 0, false, false, false, 0, 0);

    /// <summary>
    /// Amazon Kindle: the store makes its own cover page; landmarks are written; a cover at least
    /// 1200 pixels on one side; 650 MB and 300 HTML files at most.
    /// </summary>
    public static readonly EbookStoreRules Kindle = new(EbookStore.Kindle, false, true, Io.PicturePolicy.Print,
        0, CoverMinWidthOrHeight: 1200, CoverMinShortSide: 0, GifCoverRefused: false, WantsIsbn: false, PlainFileName: false,
        MaxFileBytes: 681_574_400, MaxHtmlFiles: 300)
    { };

    /// <summary>
    /// Kobo: pictures up to 3,800,000 pixels, no GIF cover, the ISBN in its own field, plain file
    /// names, and 1 GB at most.
    /// </summary>
    public static readonly EbookStoreRules Kobo = new(EbookStore.Kobo, true, false, Io.PicturePolicy.Print,
        3_800_000, 0, 0,
        GifCoverRefused: true, WantsIsbn: true, PlainFileName: true,
        MaxFileBytes: 1_073_741_824, MaxHtmlFiles: 0);

    /// <summary>
    /// Google Play Books: 2 GB at most.
    /// </summary>
    public static readonly EbookStoreRules GooglePlay = new(EbookStore.GooglePlay, true, false, Io.PicturePolicy.Print,
        0, 0, 0,
        GifCoverRefused: false, WantsIsbn: false, PlainFileName: false,
        MaxFileBytes: 2_147_483_648, MaxHtmlFiles: 0);

    /// <summary>
    /// Barnes &amp; Noble Nook: a cover at least 1400 pixels on its short side, 20 MB at most, and
    /// a publisher.
    /// </summary>
    public static readonly EbookStoreRules Nook = new(EbookStore.Nook, true, false, Io.PicturePolicy.Print,
        0, 0, 1400,
        GifCoverRefused: false, WantsIsbn: false, PlainFileName: false,
        MaxFileBytes: 20_971_520, MaxHtmlFiles: 0)
    { WantsPublisher = true };

    /// <summary>
    /// Apple Books: pictures up to 4,000,000 pixels, a cover at least 1400 pixels on its short
    /// side, and 2 GB at most.
    /// </summary>
    public static readonly EbookStoreRules AppleBooks = new(EbookStore.AppleBooks, true, false, Io.PicturePolicy.Print,
        4_000_000, 0, 1400,
        GifCoverRefused: false, WantsIsbn: false, PlainFileName: false,
        MaxFileBytes: 2_147_483_648, MaxHtmlFiles: 0);

    /// <summary>All stores, for the menu.</summary>
    public static readonly EbookStore[] All =
        { EbookStore.Any, EbookStore.Kindle, EbookStore.Kobo, EbookStore.GooglePlay, EbookStore.Nook, EbookStore.AppleBooks };

    /// <summary>The set of rules for a store.</summary>
    public static EbookStoreRules For(EbookStore store) => store switch
    {
        EbookStore.Kindle => Kindle,
        EbookStore.Kobo => Kobo,
        EbookStore.GooglePlay => GooglePlay,
        EbookStore.Nook => Nook,
        EbookStore.AppleBooks => AppleBooks,
        _ => Any,
    };

    /// <summary>
    /// The destination an export was asked by, as a store: which set of rules its validation,
    /// file names and cover handling follow.
    /// </summary>
    public static EbookStore FromDestination(Destination d) => d switch
    {
        Destination.KdpEbook => EbookStore.Kindle,
        Destination.KoboEbook => EbookStore.Kobo,
        Destination.GooglePlayEbook => EbookStore.GooglePlay,
        Destination.NookEbook => EbookStore.Nook,
        Destination.AppleBooksEbook => EbookStore.AppleBooks,
        _ => EbookStore.Any,
    };

    /// <summary>
    /// Case and surrounding spaces are ignored. An unknown word, null or blank gives null rather
    /// than Any. Only "any", "none" or "generic" pick Any.
    /// </summary>
    public static EbookStore? Parse(string? word) => (word ?? "").Trim().ToLowerInvariant() switch
    {
        "kindle" or "amazon" or "kdp" => EbookStore.Kindle,
        "kobo" => EbookStore.Kobo,
        "google" or "play" or "googleplay" => EbookStore.GooglePlay,
        "nook" or "bn" or "barnesandnoble" => EbookStore.Nook,
        "ibooks" or "applebooks" or "apple" => EbookStore.AppleBooks,
        "any" or "none" or "generic" => EbookStore.Any,
        _ => null,
    };

    /// <summary>
    /// A value outside the named members shows as "Any store", as For does.
    /// </summary>
    public static string DisplayName(EbookStore store) => store switch
    {
        EbookStore.Kindle => L10n.L.T("Amazon Kindle"),
        EbookStore.Kobo => L10n.L.T("Kobo"),
        EbookStore.GooglePlay => L10n.L.T("Google Play Books"),
        EbookStore.Nook => L10n.L.T("Barnes & Noble (Nook)"),
        EbookStore.AppleBooks => L10n.L.T("Apple Books"),
        _ => L10n.L.T("Any store"),
    };

    /// <summary>An identifier is an ISBN when it is one of the 13-digit or 10-digit forms (hyphens and
    /// spaces ignored) a store expects in its own ISBN field.</summary>
    public static bool IsIsbn(string? identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return false;
        var s = identifier!.Trim();
        // The "urn:isbn:" prefix is nine characters long, so slicing at 9 drops exactly it. Its
        // case is ignored.
        if (s.StartsWith("urn:isbn:", StringComparison.OrdinalIgnoreCase)) s = s[9..];
        s = s.Replace("-", "").Replace(" ", "");
        // Only the shape is tested, not the check digit. "978-0-306-40615-7" passes as 13 digits
        // once the hyphens are removed.
        if (s.Length == 13) return s.All(char.IsDigit);
        // The ten-character form allows X or x, and only in its last place.
        if (s.Length == 10) return s[..9].All(char.IsDigit) && (char.IsDigit(s[9]) || s[9] is 'X' or 'x');
        // Any other length, such as eleven digits, is not an ISBN.
        return false;
    }

    /// <summary>
    /// A file name a picky uploader accepts: letters, digits, hyphen, dot, underscore only - a space
    /// becomes an underscore, anything else a hyphen.
    /// </summary>
    public static string PlainName(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : c is '-' or '.' or '_' ? c : c == ' ' ? '_' : '-');
        return sb.ToString();
    }
}
