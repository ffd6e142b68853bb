namespace TorsaLio.UI;

/// <summary>
/// How <see cref="DocumentView"/> places the laid-out pages: one page at a time, a column of
/// pages to scroll, as many pages as fit across, or facing pages as in an open book.
/// </summary>
public enum ViewMode
{
    Single,
    Continuous,
    Grid,
    Spread,

    // The same four views under the other names the menus and checks use for them.
    Page = Single,
    PageView = Single,
    SinglePage = Single,
    Normal = Continuous,
    PrintLayout = Continuous,
    Facing = Spread,
    TwoPageSpread = Spread,
    Book = Spread,
}

/// <summary>When fields are shown on a grey ground, in the order of the View menu's items.</summary>
public enum FieldShadingMode
{
    Never,
    WhenSelected,
    Always,
}
