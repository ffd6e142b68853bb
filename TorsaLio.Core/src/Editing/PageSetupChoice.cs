using TorsaLio.Model;

namespace TorsaLio.Editing;

/// <summary>The page-setup dialog's working values, and the commit that writes them through.</summary>
public static class PageSetupChoice
{
    /// <summary>What the dialog is made of. Everything the section owns that page setup reaches.</summary>
    public sealed record Values(double PageWidth, double PageHeight, double MarginTop, double MarginBottom,
        double MarginLeft, double MarginRight, double Gutter, bool MirrorMargins, double Bleed,
        double HeaderDistance, double FooterDistance, SectionStart Start, int? PageNumberStart,
        NumberFormat PageNumberFormat, VerticalAlignment VerticalAlign, bool PageBorder);

    public static Values Read(Editor ed) => Of(ed.Document.SectionFor(ed.BodyParagraphIndex));

    /// <summary>
    /// Apply compares against this snapshot, so it must carry every field Apply writes.
    /// </summary>
    public static Values Of(SectionProperties s) => new(
        s.PageWidth, s.PageHeight, s.MarginTop, s.MarginBottom, s.MarginLeft, s.MarginRight, s.Gutter,
        s.MirrorMargins, s.Bleed, s.HeaderDistance, s.FooterDistance, s.Start, s.PageNumberStart,
        s.PageNumberFormat, s.VerticalAlign, s.PageBorder);

    /// <summary>Commits the dialog. On sections other than the current one,
    /// <see cref="Values.Start"/>, <see cref="Values.VerticalAlign"/> and
    /// <see cref="Values.PageBorder"/> are written only when they differ from what was shown;
    /// page numbering is written only to the current section.
    ///
    /// <para><paramref name="wholeDocument"/> fans the layout out to every section, the way OK
    /// "Apply to: Whole document" does.</para></summary>
    public static void Apply(Editor ed, Values shown, Values chosen, bool wholeDocument)
    {
        var here = ed.Document.SectionFor(ed.BodyParagraphIndex);
        // Changes are measured against what the dialog showed, not against each section. Sections
        // whose own start, alignment or border differ from the current one therefore keep them
        // unless the user changed that field.
        bool startChanged = chosen.Start != shown.Start;
        bool alignChanged = chosen.VerticalAlign != shown.VerticalAlign;
        bool borderChanged = chosen.PageBorder != shown.PageBorder;

        ed.ApplySection(sec =>
        {
            sec.PageWidth = chosen.PageWidth;
            sec.PageHeight = chosen.PageHeight;
            sec.MarginTop = chosen.MarginTop;
            sec.MarginBottom = chosen.MarginBottom;
            sec.MarginLeft = chosen.MarginLeft;
            sec.MarginRight = chosen.MarginRight;
            sec.Gutter = chosen.Gutter;
            sec.MirrorMargins = chosen.MirrorMargins;
            sec.Bleed = chosen.Bleed;
            sec.HeaderDistance = chosen.HeaderDistance;
            sec.FooterDistance = chosen.FooterDistance;
            // When wholeDocument is false, every section passed in counts as current. Otherwise
            // only the section that is the same object SectionFor returned counts.
            bool current = !wholeDocument || ReferenceEquals(sec, here);
            if (current || startChanged) sec.Start = chosen.Start;
            if (current || alignChanged) sec.VerticalAlign = chosen.VerticalAlign;
            if (current || borderChanged) sec.PageBorder = chosen.PageBorder;
            // Page numbering goes only to the current section, so a restart number is not copied
            // into every section.
            if (current)
            {
                sec.PageNumberStart = chosen.PageNumberStart;
                sec.PageNumberFormat = chosen.PageNumberFormat;
            }
        }, wholeDocument);
    }
}
