namespace TorsaLio.Layout;

/// <summary>
/// How the two-up layout arranges facing pages. The first page stands alone on the right; after that
/// the rows pair page with page (1/2, 3/4), so every even page is on the right and every odd is on the left.
/// </summary>
public static class SpreadArrangement
{
    /// <summary>
    /// The rows, each being two page numbers, with a number of -1 where that side of the row is empty.
    /// </summary>
    public static (int Left, int Right)[] Rows(int pageCount)
    {
        // A zero or negative count gives no rows at all, not even the lone first row.
        if (pageCount <= 0) return [];

        // Page index 0 always stands alone on the right. For example, 4 pages give (-1,0), (1,2),
        // (3,-1).
        var rows = new List<(int, int)> { (-1, 0) };
        // The right side is -1 when the last odd page has no partner.
        for (var page = 1; page < pageCount; page += 2)
            rows.Add((page, page + 1 < pageCount ? page + 1 : -1));
        return [.. rows];
    }

    /// <summary>Which row a page sits on.</summary>
    public static int RowOf(int pageIndex) => pageIndex <= 0 ? 0 : (pageIndex + 1) / 2;

    /// <summary>Whether a page sits on the right of its row — the even pages do, the first among them.</summary>
    public static bool IsRight(int pageIndex) => pageIndex % 2 == 0;
}
