using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using TorsaLio.Editing;
using TorsaLio.Io;
using TorsaLio.Io.Pdf;
using TorsaLio.Io.Writeable;
using TorsaLio.Model;
using TorsaLio.Handwriting;
using TorsaLio.L10n;
using Avalonia.Controls.ApplicationLifetimes;
using Fonts = TorsaLio.Theme.ThemeFonts;

namespace TorsaLio.UI;

public partial class MainWindow : Window
{
    //  Heading numbering — Format ▸ Heading Numbering. The document's own
    //  heading styles get numbered markers; the body text gets none.
    private async Task HeadingNumberingAsync()
    {
        var ed = View.Editor;
        var doc = ed.Document;
        var headings = doc.Paragraphs.Where(ed.IsNumberableHeading).ToList();

        if (headings.Count == 0)
        {
            await MessageDialog.Show(this, L.T("Heading Numbering"), L.T(
                "This document has no headings yet. Give a paragraph a heading "
                + "style — Format ▸ Style — and then number them here."),
                MessageDialog.Buttons.Ok);
            return;
        }

        //  The dialog opens with the formats the document already carries: one
        //  row per heading level, each seeded from that level's own first
        //  heading, pattern taken apart.
        bool had = headings.Any(ed.CarriesHeadingNumbering);
        var levels = new System.Collections.Generic.List<NumberingDialog.Level>();
        // Nine rows, one per heading level, whether or not the document uses that level, so the
        // dialog can offer numbering for levels not yet present.
        for (int lvl = 0; lvl < 9; lvl++)
        {
            var first = headings.FirstOrDefault(h =>
                doc.Styles.OutlineLevel(h.StyleId) - 1 == lvl);
            var rf = first != null
                ? doc.ResolvedParagraphFormat(first).Resolve() : (ResolvedParagraphFormat?)null;
            // rf is null for an unused level, so Split receives a null pattern here.
            var (pfx, sfx, full) = Layout.ListPatterns.Split(rf?.ListBulletText);
            levels.Add(new NumberingDialog.Level(
                rf?.ListNumberFormat ?? default(NumberFormat), pfx,
                first != null ? sfx : "", first != null ? full : lvl > 0));
        }
        // Counts only the distinct levels in use, for the dialog's "{0} levels" text.
        int depth = headings.Select(h =>
            doc.Styles.OutlineLevel(h.StyleId) - 1).Distinct().Count();
        var chosen = await NumberingDialog.Show(this, levels, L.T(
            "How this document's headings are numbered: {0} at {1}; level 1 is "
            + "Heading 1. The number is not typed into the text — move a chapter "
            + "and it renumbers itself.",
            L.Tn(headings.Count, "{0} heading", "{0} headings"),
            L.Tn(depth, "{0} level", "{0} levels")),
            had ? L.T("No numbering") : null);
        if (chosen == null) return;

        // An empty choice means remove, passed as null. Otherwise each row's index becomes the
        // level its pattern is built for.
        int n = ed.ApplyHeadingNumbering(chosen.Count == 0
            ? null
            : chosen.Select((lv, i) => (lv.Format,
                Layout.ListPatterns.Build(i, lv.Prefix, lv.Suffix, lv.Full))).ToList());
        View.Relayout();
        View.InvalidateVisual();
        SetMessage(chosen.Count == 0
            ? L.Tn(n, "Heading numbering removed from {0} heading.", "Heading numbering removed from {0} headings.")
            : L.Tn(n, "Numbering set on {0} heading.", "Numbering set on {0} headings."));
        View.Focus();
    }

    //  Drop Cap — Format ▸ Drop Cap. The paragraph's first letter, enlarged
    //  and set to span its first lines, with the text beside it. The dialog
    //  shows the letter being dropped.
    private async Task DropCapAsync()
    {
        var ed = View.Editor;
        // A drop cap belongs to a body paragraph; cells, headers, footers and
        // notes are refused.
        if (ed.Cell != null || ed.Band != null)
        {
            await MessageDialog.Show(this, L.T("Drop Cap"), L.T(
                "A drop cap goes on a body paragraph — not in a table cell, a "
                + "header, a footer or a note."), MessageDialog.Buttons.Ok);
            View.Focus();
            return;
        }
        var current = ed.DropCapHere();
        var glyph = ed.DropCapLetter();
        // An empty letter is still let through when a drop cap already exists, so it can be
        // removed.
        if (glyph.Length == 0 && current == null)
        {
            await MessageDialog.Show(this, L.T("Drop Cap"), L.T(
                "The paragraph does not begin with text, so there is no letter "
                + "to drop."), MessageDialog.Buttons.Ok);
            View.Focus();
            return;
        }
        var picked = await DropCapDialog.Show(this, current, glyph);
        if (picked == null)                         // Cancel: nothing changes
        {
            View.Focus();
            return;
        }

        if (picked.Value.Item1 == null)             // Remove
        {
            ed.SetDropCap(null, 0, 0, 0, 0, 0);
            View.Relayout();
            View.Focus();
            return;
        }

        int body = ed.DropCapBodyIndex();
        var paragraph = ed.Paragraphs[body];
        var li = View.Layout.LinesOf(body);
        // The body's line pitch: the first line's advance (14 with no lines),
        // narrowed to the tightest gap between the laid lines
        double lh = li.Count > 0 ? li[0].Advance : 14;
        // Only narrows the pitch. With an advance of 16 and tops at 0, 14 and 28, lh becomes 14.
        // Gaps of 0.5 or less are skipped.
        for (int i = 1; i < li.Count; i++)
        {
            double gap = li[i].Top - li[i - 1].Top;
            if (gap > 0.5 && gap < lh + 1e-3) lh = gap;
        }
        // The first line's ascent (baseline minus top), or 0.8 of the pitch when there are no
        // lines.
        double drop = li.Count > 0 ? li[0].Baseline - li[0].Top : lh * 0.8;
        var run = paragraph.Runs.FirstOrDefault(x => x.Kind == RunKind.Text)
            ?? ed.Paragraphs[Math.Max(0, body - 1)].Runs.FirstOrDefault();
        var rf = ed.Document.ResolvedRunFormat(paragraph, run?.Format ?? paragraph.MarkFormat)
            .Resolve();
        // The face's cap-height proportion, or 0.66 when the face gives none.
        var fonts = PdfWriter.EnsureFonts();
        double cap = fonts.TryGetCapHeight(rf.FontFamily, rf.Bold, rf.Italic, out double c)
            ? c : 0.66;
        // Cap height in points: with a 12-point face and no cap height, 0.66 × 12 = 7.92.
        var span = DropCaps.Measure(lh, drop, cap * rf.FontSize, cap, picked.Value.Item2);
        if (!ed.SetDropCap(picked.Value.Item1, picked.Value.Item2, picked.Value.Item3,
            span.sizePt, span.indentPt, span.widthPt))
        {
            // no letter to enlarge — the paragraph does not begin with text
            await MessageDialog.Show(this, L.T("Drop Cap"), L.T(
                "The paragraph does not begin with text, so there is no letter "
                + "to drop."), MessageDialog.Buttons.Ok);
        }
        // Relayout runs even when SetDropCap refused.
        View.Relayout();
        View.Focus();
    }
}
