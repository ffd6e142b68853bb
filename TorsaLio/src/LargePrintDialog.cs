/*
 * Builds a window that gathers large print settings (body size, typeface, alignment, plain
 * styling, destination, trim, bleed and paper) and applies them as one document-wide edit. The
 * constructor wires up the controls and reads their state only when Apply is clicked. It then
 * hands a LargePrintOptions and the print setup to ApplyAsync. ApplyAsync passes the licence gate,
 * changes the document, lays it out again, and runs the preflight for the chosen destination. It
 * reports the page count and any problems through Message, which copies its text into the _note
 * block once that block exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Io.Pdf;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Publishing;

namespace TorsaLio.UI;

/// <summary>
/// Makes the book a large print edition. The user picks a body size (14, 16 or 18 pt), a typeface,
/// left alignment and plain styling, a destination, a trim size, bleed and paper. Every stated size is
/// scaled from the body. The trim and the destination's margins are set, and the preflight then checks
/// the result against the destination's rules.
/// </summary>
public sealed class LargePrintDialog : Window
{
    private string _message;
    private TextBlock _note;
    public string Message
    {
        get => _message;
        // The null check lets Message be assigned before _note is created, and a null value shows
        // as empty text.
        private set { _message = value; if (_note != null) _note.Text = value ?? ""; }
    }

    public LargePrintDialog(DocumentView view)
    {
        Ui.NameOnShow(this);
        Title = L.T("Large Print Edition");
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var doc = view.Editor.Document;
        var panel = Ui.Column(8);

        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            Text = L.T(
                "Makes this book a large print edition from the rules the publishers and the standards bodies "
              + "publish: IngramSpark requires at least 14 pt in a sans serif face and recommends 16; the "
              + "American Printing House for the Blind counts nothing under 18 pt as large print and asks "
              + "for 1.25 line spacing; the RNIB says 16 to 18. Every size in the book grows with the body "
              + "and none falls below it.")
        });

        var sizes = LargePrintOptions.Sizes;
        // Checking index 1 preselects the middle size. The radios must stay in the same order as
        // LargePrintOptions.Sizes, because Apply indexes sizes by the position of the checked
        // radio.
        var sizeRadios = new[]
        {
            L.T("14 pt — IngramSpark's minimum (\"enlarged print\" to APH)"),
            L.T("16 pt — IngramSpark's recommendation"),
            L.T("18 pt — large print by APH's guidelines")
        }.Select((n, i) => new RadioButton { Content = n, GroupName = "torsalio-largeprint-size", IsChecked = i == 1 }).ToList();
        var sizeBox = new StackPanel();
        foreach (var r in sizeRadios) sizeBox.Children.Add(r);
        panel.Children.Add(Ui.Labeled(L.T("Type size:"), sizeBox));

        // The leading null entry means keeping the book's typeface. Because of it, faces and
        // faceNames share indexes, so choosing the first entry passes a null face to
        // LargePrintOptions.
        var faces = new List<string> { null };
        faces.AddRange(LargePrintOptions.Faces);
        var fonts = PdfWriter.EnsureFonts();
        // A face counts as available when the resolver returns metrics for it; the metrics
        // themselves are discarded.
        static bool Available(FontFileResolver rr, string f) => rr.TryGetMetrics(f, false, false, out _);
        var faceNames = faces.Select(f => f == null ? L.T("Keep the book's typeface ({0})", LargePrint.BodyFace(doc))
            : f == "DejaVu Sans" ? L.T("DejaVu Sans (bundled with TorsaLio)")
            : Available(fonts, f) ? f : L.T("{0} (not installed here)", f)).ToList();
        var faceBox = new ComboBox
        {
            ItemsSource = faceNames, Width = 380,
            SelectedIndex = Math.Max(0, faces.IndexOf(LargePrintOptions.DefaultFace(f => Available(fonts, f))))
        };
        panel.Children.Add(Ui.Labeled(L.T("Typeface:"), faceBox));

        var left = Ui.Check(L.T("Left-aligned, no hyphenation (as the accessibility guidelines ask)"), true);
        var plain = Ui.Check(L.T("Remove italics, bold and underlining (IngramSpark's rule for large print files)"), false);
        panel.Children.Add(left);
        panel.Children.Add(plain);

        var dests = new[] { Destination.KdpPrint, Destination.IngramPrint };
        var destBox = new ComboBox
        {
            ItemsSource = dests.Select(PublishingRules.DisplayName).ToList(), SelectedIndex = 0, Width = 380
        };
        var trimList = PublishingRules.Trims.ToList();
        var trims = new ComboBox { ItemsSource = trimList.Select(t => t.ToString()).ToList(), Width = 300 };
        var cur = doc.FinalSection;
        // The 1 pt tolerance absorbs rounding: a 6 × 9 trim is 432 × 648 pt, so a section
        // measuring 432.4 × 648 still matches.
        var match = trimList.FindIndex(t => Math.Abs(t.WidthPt - cur.PageWidth) < 1 && Math.Abs(t.HeightPt - cur.PageHeight) < 1);
        // The current trim is kept only if it matches and is at least 6 in wide. Otherwise the
        // dialog falls back to 6 × 9, or to entry 0 if that name is absent. For example, a 5 × 8
        // book is offered 6 × 9.
        trims.SelectedIndex = match >= 0 && trimList[match].WidthIn >= 6 ? match
            : Math.Max(0, trimList.FindIndex(t => t.Name == "6 × 9"));
        var bleed = Ui.Check(L.T("Bleed (required by IngramSpark; KDP only if images run to the edge)"),
            cur.Bleed > 0);
        var paper = new PaperChoice(doc);
        paper.Fill(dests[0]);
        // Choosing IngramSpark turns bleed on, but switching back to KDP leaves the box as it is.
        // The paper list is refilled for each destination.
        destBox.SelectionChanged += (_, _) =>
        {
            if (dests[destBox.SelectedIndex] == Destination.IngramPrint) bleed.IsChecked = true;
            paper.Fill(dests[destBox.SelectedIndex]);
        };
        panel.Children.Add(Ui.Labeled(L.T("Destination:"), destBox));
        panel.Children.Add(Ui.Labeled(L.T("Trim size:"), trims));
        panel.Children.Add(bleed);
        panel.Children.Add(Ui.Labeled(L.T("Paper (kept in the book):"), paper.Box));

        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            Opacity = 0.8,
            Text = L.T("Apply scales every stated size from the body — headings, captions, notes, headers "
                + "and footers — so that none is smaller than the body, sets the face everywhere but in symbol "
                + "fonts, raises line spacing to 1.25 where it is less, sets the trim and the destination's "
                + "margins, adds “large print” to the keywords and marks the document, which the preflight "
                + "then holds to the floors. One undo step takes it all back.")
        });

        _note = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560, FontWeight = FontWeight.SemiBold };
        panel.Children.Add(_note);
        // A positive LargePrintSize marks a document that has already been converted. The note
        // only tells the user this; Apply still works.
        if (doc.LargePrintSize > 0)
            Message = L.T("This document is already a large print edition: {0}.", LargePrint.Summary(doc));

        panel.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Apply"), async () =>
            {
                int idx = sizeRadios.FindIndex(r => r.IsChecked == true);
                // If no radio is checked, the handler uses the 16 pt entry.
                if (idx < 0) idx = 1;
                var o = new LargePrintOptions(sizes[idx],
                    faces[Math.Max(0, faceBox.SelectedIndex)],
                    left.IsChecked == true, plain.IsChecked == true);
                await ApplyAsync(view, o, dests[destBox.SelectedIndex], trimList[Math.Max(0, trims.SelectedIndex)],
                    bleed.IsChecked == true, paper.Word);
            }, true),
            Ui.Button(L.T("Close"), Close, false)));
        Content = Ui.Scrolling(panel);
    }

    private async Task ApplyAsync(DocumentView view, LargePrintOptions o, Destination d, TrimSize trim,
        bool bleed, string paper)
    {
        // When the licence gate refuses, the method returns before anything in the document
        // changes.
        if (!await LicenceGate.AllowedAsync(this, L.T("A large print edition"))) return;
        var doc = view.Editor.Document;
        // Every step runs inside one document-wide edit so that a single undo reverts it. The
        // print setup is applied twice, each time after a relayout. The new sizes and margins
        // change pagination, so the second pass receives the page count from a layout that already
        // has the first pass's margins.
        view.Editor.ApplyDocumentWide(dd =>
        {
            LargePrint.Apply(dd, o);
            view.Relayout();
            PublishingRules.ApplyPrintSetup(dd, d, trim, bleed,
                Layout.Paginator.LayoutForRender(view.Formatter, dd, view.Layout).PageCount, paper);
            view.Relayout();
            PublishingRules.ApplyPrintSetup(dd, d, trim, bleed,
                Layout.Paginator.LayoutForRender(view.Formatter, dd, view.Layout).PageCount, paper);
        });
        // Lays the edited document out once more, marks it unsaved, and builds the laid-out pages
        // that the preflight checks against the destination's rules.
        view.Relayout();
        view.Editor.IsDirty = true;
        var laid = Layout.Paginator.LayoutForRender(view.Formatter, doc, view.Layout);
        var problems = Preflight.Check(laid, d);
        // L.Tn chooses the singular or plural text from the page count. Its placeholders are {0}
        // for pages, {1} for the summary, {2} for the trim name and {3} for the destination. Each
        // preflight problem is appended on its own line.
        Message = L.Tn(laid.PageCount,
            "Large print edition: {1}, {2} for {3}, {0} page. For the store listing, say it is a large "
          + "print edition and name the font and size.",
            "Large print edition: {1}, {2} for {3}, {0} pages. For the store listing, say it is a large print "
          + "edition and name the font and size.",
            LargePrint.Summary(doc), trim.Name, PublishingRules.DisplayName(d))
            + (problems.Count > 0 ? "\n" + string.Join("\n", problems) : "");
    }
}
