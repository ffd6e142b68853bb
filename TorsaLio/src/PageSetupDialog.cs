/*
 * Shows the page settings of the section under the caret and writes the edited values back through
 * the editor. The constructor reads that section once into text boxes, combos and checks, and a
 * preset pick fills the size boxes and sets the orientation. The orientation buttons and OK both
 * parse the size boxes through the same PageSizeBoxes in Ui.Unit. Each reading pass calls
 * Ui.BeginNumbers before the fields are read and checks Ui.NumberProblem afterwards. OK passes the
 * new values, the snapshot taken when the dialog opened and the whole-document flag to
 * PageSetupChoice.Apply, then closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>Page setup for the section under the caret: size, margins, and section properties.</summary>
public sealed class PageSetupDialog : Window
{
    public PageSetupDialog(DocumentView view)
    {
        this.view = view;
        Ui.NameOnShow(this);
        Title = L.T("Page Setup");
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // Every initial field value and every fallback below comes from this one section, read
        // when the dialog opens.
        s = view.Editor.Document.SectionFor(view.Editor.BodyParagraphIndex);

        _presetList = PagePreset.All.ToList();
        var presetNames = new List<string> { L.T("Custom") };
        presetNames.AddRange(_presetList.Select(p => p.Paper is { } paper
            ? $"{paper.DisplayName}  {Ui.Len(paper.WidthPt)} × {Ui.Len(paper.HeightPt)} {Ui.U}"
            : L.T("Book {0}", p.Trim.ToString())));
        _presets = new ComboBox { Width = 300, ItemsSource = presetNames };
        // presetNames puts "Custom" at index 0, so list entry i shows at i + 1: a match at list
        // index 2 selects 3, and no match selects "Custom".
        var match = PagePreset.Match(s.PageWidth, s.PageHeight, s.MirrorMargins, 1.5);
        _presets.SelectedIndex = match is null ? 0 : 1 + _presetList.IndexOf(match);

        _sizeBoxes = new PageSizeBoxes();
        // The same PageSizeBoxes later reads these texts back, so written and parsed text share
        // one format.
        var (wText, hText) = _sizeBoxes.Write(s.PageWidth, s.PageHeight, Ui.Unit);
        _width = Ui.Box(wText, 90);
        _height = Ui.Box(hText, 90);
        _portrait = new RadioButton { Content = L.T("Portrait"), GroupName = "torsalio-orient", IsChecked = !s.Landscape };
        _landscape = new RadioButton { Content = L.T("Landscape"), GroupName = "torsalio-orient", IsChecked = s.Landscape };
        // Each handler acts only when its button becomes checked, so unchecking the other button
        // in the group does not run a second swap.
        _portrait.IsCheckedChanged += (_, _) => { if (_portrait.IsChecked == true) SwapIfNeeded(false); };
        _landscape.IsCheckedChanged += (_, _) => { if (_landscape.IsChecked == true) SwapIfNeeded(true); };

        _top = Ui.Box(Ui.Len(s.MarginTop), 90);
        _bottom = Ui.Box(Ui.Len(s.MarginBottom), 90);
        _inside = Ui.Box(Ui.Len(s.MarginLeft), 90);
        _outside = Ui.Box(Ui.Len(s.MarginRight), 90);
        _gutter = Ui.Box(Ui.Len(s.Gutter), 90);
        _mirror = Ui.Check(L.T("Mirror margins (inside/outside, for bound books)"), s.MirrorMargins);
        _bleed = Ui.Check(L.T("Bleed 0.125 in (top, bottom, outside)"), s.Bleed > 0);
        _hdr = Ui.Box(Ui.Len(s.HeaderDistance), 90);
        _ftr = Ui.Box(Ui.Len(s.FooterDistance), 90);

        _start = new ComboBox { ItemsSource = Choices.Labels(Choices.SectionStarts),
            SelectedIndex = Choices.IndexOf(Choices.SectionStarts, s.Start), Width = 130 };
        // An empty box means no restart; Apply parses the text only when it is not blank.
        _restart = Ui.Box(s.PageNumberStart?.ToString() ?? "", 70);
        _fmt = new ComboBox { ItemsSource = Choices.Labels(Choices.NumberFormats),
            SelectedIndex = Choices.IndexOf(Choices.NumberFormats, s.PageNumberFormat), Width = 150 };
        _valign = new ComboBox { ItemsSource = Choices.Labels(Choices.VerticalAlignments),
            SelectedIndex = Choices.IndexOf(Choices.VerticalAlignments, s.VerticalAlign), Width = 130 };
        _border = Ui.Check(L.T("Page border"), s.PageBorder);
        // Starts checked only when the document has exactly one section.
        _all = Ui.Check(L.T("Apply to the whole document"), view.Editor.Document.Sections().Count() == 1);

        var about = new TextBlock
        {
            Text = L.T("Section start, vertical alignment and page border reach the other sections " +
                       "only when changed here; page numbers stay with this section."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 500, Opacity = 0.75,
        };

        // Snapshot of the settings as shown, handed to PageSetupChoice.Apply together with the new
        // values.
        _shown = PageSetupChoice.Read(view.Editor);

        // Picking a named size or a book trim measurement fills the two fields.
        _presets.SelectionChanged += (_, _) =>
        {
            int at = _presets.SelectedIndex;
            // The check keeps at - 1 inside _presetList; index 0 and -1 (no selection) return
            // here.
            if (at < 1 || at > _presetList.Count) return;      // "Custom" leaves the fields alone
            PagePreset preset = _presetList[at - 1];
            (_width.Text, _height.Text) = _sizeBoxes.Choose(preset, _landscape.IsChecked == true, Ui.Unit);

            if (preset.IsBookTrim)                             // book pages are bound: inside/outside
                _mirror.IsChecked = true;

            // Pick the orientation the chosen size has.
            var (w, h) = preset.SizeFor(_landscape.IsChecked == true);
            // Setting a radio button fires its handler, which calls SwapIfNeeded; the boxes were
            // just filled for this orientation, so a 792 × 612 fill with Landscape checked is
            // already wide and nothing swaps, and a square size changes neither button.
            if (w > h) _landscape.IsChecked = true;
            else if (h > w) _portrait.IsChecked = true;
        };

        var main = Ui.Column(8);
        main.Children.Add(Ui.Labeled(L.T("Preset / trim:"), _presets));
        var orient = Ui.Row(8);
        orient.Children.Add(Ui.Label(L.T("Orientation:")));
        orient.Children.Add(_portrait);
        orient.Children.Add(_landscape);
        main.Children.Add(orient);
        var size = Ui.Row(8);
        size.Children.Add(Ui.Label(L.T("Width × height ({0}):", Ui.U)));
        size.Children.Add(_width);
        size.Children.Add(new TextBlock { Text = "×", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        size.Children.Add(_height);
        main.Children.Add(size);
        // No visible caption: the UIA name is stated, or Narrator looks for it on display.
        AutomationProperties.SetName(_width, L.T("Page width ({0})", Ui.U));
        AutomationProperties.SetName(_height, L.T("Page height ({0})", Ui.U));
        AutomationProperties.SetName(_top, L.T("Top margin ({0})", Ui.U));
        AutomationProperties.SetName(_bottom, L.T("Bottom margin ({0})", Ui.U));
        AutomationProperties.SetName(_inside, L.T("Inside margin ({0})", Ui.U));
        AutomationProperties.SetName(_outside, L.T("Outside margin ({0})", Ui.U));
        AutomationProperties.SetName(_hdr, L.T("Header from edge ({0})", Ui.U));
        AutomationProperties.SetName(_ftr, L.T("Footer from edge ({0})", Ui.U));

        var tb = Ui.Row(8);
        tb.Children.Add(Ui.Label(L.T("Top / bottom ({0}):", Ui.U)));
        tb.Children.Add(_top); tb.Children.Add(_bottom);
        main.Children.Add(tb);
        var io = Ui.Row(8);
        io.Children.Add(Ui.Label(L.T("Inside / outside ({0}):", Ui.U)));
        io.Children.Add(_inside); io.Children.Add(_outside);
        main.Children.Add(io);
        main.Children.Add(Ui.Labeled(L.T("Extra gutter ({0}):", Ui.U), _gutter));
        main.Children.Add(_mirror);
        main.Children.Add(_bleed);
        var hf = Ui.Row(8);
        hf.Children.Add(Ui.Label(L.T("Header / footer from edge ({0}):", Ui.U)));
        hf.Children.Add(_hdr); hf.Children.Add(_ftr);
        main.Children.Add(hf);
        main.Children.Add(new Separator());
        main.Children.Add(Ui.Labeled(L.T("Section start:"), _start));
        var pn = Ui.Row(8);
        pn.Children.Add(Ui.Label(L.T("Page numbers (this section only): restart at")));
        pn.Children.Add(_restart);
        main.Children.Add(pn);
        var numFmt = Ui.Row(8);
        numFmt.Children.Add(Ui.Label(L.T("Page-number format:")));
        numFmt.Children.Add(_fmt);
        main.Children.Add(numFmt);
        main.Children.Add(Ui.Labeled(L.T("Vertical alignment:"), _valign));
        main.Children.Add(_border);
        main.Children.Add(_all);
        main.Children.Add(about);
        _problem = Ui.Problem();
        main.Children.Add(_problem);

        // OK runs Apply, which closes only when every field reads cleanly; Cancel closes without
        // touching the document.
        main.Children.Add(Ui.Buttons(
            Ui.Button(L.T("OK"), Apply, isDefault: true),
            Ui.Button(L.T("Cancel"), Close)));
        Content = Ui.Scrolling(main);
    }

    /// <summary>A size box's value in points; falls back if it cannot be read.</summary>
    private double BoxHeightOrWidth(TextBox b, double fallbackPt)
    {
        double? pt = _sizeBoxes.Read(b.Text, Ui.Unit);
        // A size that _sizeBoxes cannot read goes to Ui.PtOf with the section's current size as
        // the fallback.
        return pt ?? Ui.PtOf(b, fallbackPt);
    }

    /// <summary>Swap width and height if re-picking Portrait/Landscape would leave the page on its side.</summary>
    private void SwapIfNeeded(bool wide)
    {
        Ui.BeginNumbers();
        double w = BoxHeightOrWidth(_width, s.PageWidth);
        double h = BoxHeightOrWidth(_height, s.PageHeight);
        if (Ui.NumberProblem() is not null) return;   // the box's own complaint stands; nothing to swap from
        // Swaps only when the boxes disagree with the choice: picking Landscape with 612 × 792
        // gives w > h false, which differs from wide true, so the boxes become 792 × 612.
        if (wide != w > h)
            (_width.Text, _height.Text) = _sizeBoxes.Write(h, w, Ui.Unit);
    }

    /// <summary>Read every field, write it back through the editor.</summary>
    private void Apply()
    {
        // Read first, so the flag reflects the box at the moment OK is pressed.
        bool all = _all.IsChecked == true;
        Ui.BeginNumbers();
        // Fallbacks passed to Ui.PtOf: 72 for each margin, 0 for the gutter, 36 for header and
        // footer distance, and the section's size for width and height.
        double w = BoxHeightOrWidth(_width, s.PageWidth),
            h = BoxHeightOrWidth(_height, s.PageHeight),
            top = Ui.PtOf(_top, 72), bottom = Ui.PtOf(_bottom, 72),
            inside = Ui.PtOf(_inside, 72), outside = Ui.PtOf(_outside, 72), gutter = Ui.PtOf(_gutter, 0),
            hdr = Ui.PtOf(_hdr, 36), ftr = Ui.PtOf(_ftr, 36);
        int? restart = null;
        string restartText = _restart.Text?.Trim() ?? "";
        if (restartText.Length > 0)
        {
            // Only whole numbers pass: "12" restarts at 12, while "1.5" shows the message and
            // returns with the dialog still open.
            if (int.TryParse(restartText, out int n)) restart = n;
            else { _problem.Text = L.T("Page numbers: “{0}” is not a whole number.", restartText); return; }
        }
        // Any box that failed during this pass reports here; its message is shown and nothing is
        // applied.
        string? bad = Ui.NumberProblem();
        if (bad is not null) { _problem.Text = bad; return; }
        // Runs after the parse checks, so an unreadable box shows its own message rather than this
        // one.
        if (w <= 0 || h <= 0) { _problem.Text = L.T("The page must be wider and taller than zero."); return; }

        // Bleed is 9 when checked, which is 0.125 in at 72 points per inch, matching the checkbox
        // label; each Choices.At that yields null, such as an unselected combo, keeps the
        // section's current value.
        var values = new PageSetupChoice.Values(
            w, h, top, bottom, inside, outside, gutter,
            MirrorMargins: _mirror.IsChecked == true, Bleed: _bleed.IsChecked == true ? 9 : 0,
            HeaderDistance: hdr, FooterDistance: ftr,
            Start: Choices.At(Choices.SectionStarts, _start.SelectedIndex) ?? s.Start,
            PageNumberStart: restart,
            PageNumberFormat: Choices.At(Choices.NumberFormats, _fmt.SelectedIndex) ?? s.PageNumberFormat,
            VerticalAlign: Choices.At(Choices.VerticalAlignments, _valign.SelectedIndex) ?? s.VerticalAlign,
            PageBorder: _border.IsChecked == true);

        // Closing happens only after the editor has taken the values.
        PageSetupChoice.Apply(view.Editor, _shown, values, all);
        Close();
    }

    // --- UI ---
    private readonly DocumentView view;
    /// <summary>
    /// The section read at open; SwapIfNeeded and Apply use it for fallbacks, so later edits to the
    /// document are not seen here.
    /// </summary>
    private readonly SectionProperties s;
    /// <summary>
    /// Same order as presetNames after its leading "Custom" entry.
    /// </summary>
    private readonly List<PagePreset> _presetList;
    private readonly ComboBox _presets;
    /// <summary>
    /// Shared by the constructor, SwapIfNeeded, Apply and the preset handler to write and parse the
    /// two size boxes.
    /// </summary>
    private readonly PageSizeBoxes _sizeBoxes;
    private readonly TextBox _width, _height;
    private readonly RadioButton _portrait, _landscape;
    private readonly TextBox _top, _bottom, _inside, _outside, _gutter, _hdr, _ftr, _restart;
    private readonly CheckBox _mirror, _bleed, _border, _all;
    private readonly ComboBox _start, _fmt, _valign;
    private readonly TextBlock _problem;
    /// <summary>
    /// Fixed at construction; Apply passes it on unchanged however the fields were edited.
    /// </summary>
    private readonly PageSetupChoice.Values _shown;
}
