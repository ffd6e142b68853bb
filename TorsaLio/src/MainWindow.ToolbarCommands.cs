using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Text;

using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI
{
    /// <summary>The whole window: ribbon, the page, and the status bar.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A colour chooser: Automatic, the Theme then Standard swatch rows, the colours used
        /// recently, and a more-colours dialogue. Each names a colour by request rather than as a
        /// theme slot, so the panel looks the same in every theme.
        /// </summary>
        private Avalonia.Controls.Control BuildColorPanel(Flyout fly)
        {
            // A little air, and with it the swatches spaced on both axes rather than touching.
            TextBlock Heading(string text) => new() {
                Text = text, FontWeight = FontWeight.SemiBold, FontSize = 12,
                Margin = new Thickness(0, 6, 0, 1)
            };
            // One row of square swatches, each named in its tooltip and for screen readers; a
            // click closes the flyout and colours the text.
            StackPanel SwatchRow(IEnumerable<(string Name, Rgb Colour)> colours, double gap)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap, Margin = new Thickness(0, gap / 2) };
                foreach (var (name, colour) in colours)
                {
                    var swatch = new Button { Width = 20, Height = 20, Padding = new Thickness(0), MinWidth = 0,
                        Background = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B)),
                        BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
                    ToolTip.SetTip(swatch, L.T(name));
                    Avalonia.Automation.AutomationProperties.SetName(swatch, L.T(name));
                    swatch.Click += (_, _) => { fly.Hide(); RunColor(c => c.Color = colour); };
                    row.Children.Add(swatch);
                }
                return row;
            }
            StackPanel panel = new() { Orientation = Orientation.Vertical, Spacing = 3, Width = 236 };

            var auto = new Button { HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 3) };
            auto.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = {
                    new Border { Width = 16, Height = 16, Background = Brushes.Black,
                                 BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) },
                    new TextBlock { Text = L.T("Automatic"), VerticalAlignment = VerticalAlignment.Center }
                } };
            ToolTip.SetTip(auto, L.T("The style's own colour: takes a chosen colour off"));
            void Auto(object? _, RoutedEventArgs __)
            {
                // The flyout closes before the colour is applied. A null colour removes the direct
                // colour, so the style's colour shows.
                fly.Hide();
                RunColor(c => c.Color = null);
            }
            auto.Click += Auto;
            panel.Children.Add(auto);

            panel.Children.Add(Heading(L.T("Theme Colours")));
            panel.Children.Add(SwatchRow(Palette.Theme, 2));
            StackPanel stepRows = new() { Orientation = Orientation.Vertical, Spacing = 0, Margin = new Thickness(0, 4, 0, 0) };
            // Each theme colour yields its own array of steps. Row r takes the r-th step of every
            // colour, so each column is one theme colour's shades, and every array needs at least
            // five entries.
            var series = Enumerable.Range(0, Palette.Theme.Length).Select(Palette.Steps).ToArray();
            for (int r = 0; r < 5; r++)
                stepRows.Children.Add(SwatchRow(series.Select(pc => pc[r]), 2));
            panel.Children.Add(stepRows);

            panel.Children.Add(Heading(L.T("Standard Colours")));
            panel.Children.Add(SwatchRow(Palette.Standard, 2));
            // The recent row is left out entirely when there are no recent colours, heading
            // included.
            if (_recentColors.Count > 0)
            {
                panel.Children.Add(Heading(L.T("Recent Colours")));
                panel.Children.Add(SwatchRow(_recentColors.Select(c => (c.ToHex(), c)), 2));
            }
            var more = new Button { Content = L.T("More Colours…"), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 3),
                Margin = new Thickness(0, 6, 0, 0) };
            ToolTip.SetTip(more, L.T("Any colour: a spectrum to click, or red, green, blue and hex to type"));
            async void More(object? _, RoutedEventArgs __)
            {
                // The colour at opening is the one the dialogue starts from.
                Rgb now = View.Editor.EffectiveRunFormat().Color;
                var picked = await ColorDialog.Show(this, now);
                if (picked is { } c)
                {
                    fly.Hide();
                    RunColor(ch => ch.Color = c);
                    RememberColor(c);
                }
                else
                {
                    // This is the cancel path: the dialogue changed nothing, so the opening
                    // colour stands; focus returns to the page and the ribbon resyncs.
                    ((InputElement)View).Focus();
                    SyncToolbar();
                }
            }
            more.Click += More;
            panel.Children.Add(more);

            var gradient = new Button { HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 3) };
            // The label reflects the gradient at the moment the panel is built, not later changes.
            gradient.Content = View.Editor.EffectiveRunFormat().Gradient == null
                ? L.T("Gradient…") : L.T("Gradient… (on)");
            ToolTip.SetTip(gradient, L.T("A gradient across the selected words: from one colour to another, in a direction"));
            async void Gradient(object? _, RoutedEventArgs __)
            {
                // The dialogue is owned by the window that holds the button, which may be another
                // window's ribbon. It falls back to this window.
                Avalonia.Controls.Window owner = TopLevel.GetTopLevel(fly.Target) as Avalonia.Controls.Window ?? this;
                var now = View.Editor.EffectiveRunFormat();
                var g = await GradientDialog.Show(owner, now.Color, now.Gradient);
                // A cancelled dialogue returns null and leaves the flyout open.
                if (g == null) return;
                fly.Hide();
                // With no selection, the gradient waits as the pending format for the next typed
                // text (ApplyRunFormat stacks it there). Otherwise it goes onto the selected words;
                // "No gradient" gives a null value, which takes the gradient off.
                View.Editor.SetGradient(g.Value.Value);
                View.Focus();
                SyncToolbar();
            }
            gradient.Click += Gradient;
            panel.Children.Add(gradient);
            return panel;
        }

        // ---------- the toolbar half ----------

        /// The text colour set through a RunFormat the caller fills; a null colour means
        /// Automatic (SetColor takes the direct colour off). Focus goes back to the page.
        private void RunColor(Action<RunFormat> set)
        {
            var f = new RunFormat();
            set(f);
            View.Editor.SetColor(f.Color);
            View.Focus();
            SyncToolbar();
        }

        /// The colour goes to the front of the Recent Colours row, once, and the row keeps ten.
        private void RememberColor(Rgb c)
        {
            _recentColors.Remove(c);
            _recentColors.Insert(0, c);
            if (_recentColors.Count > 10) _recentColors.RemoveRange(10, _recentColors.Count - 10);
        }

        private void SyncToolbar()
        {
            // While a picture is selected the message line describes it.
            string? pic = View.SelectedPictureDescription;
            if (pic != null) { SetMessage(pic); }

            // The flag stays set for every control update below and is cleared in finally, so a
            // throw partway through cannot leave it set.
            _syncing = true;
            try
            {
                Editor ed = View.Editor;
                ResolvedRunFormat rf = ed.EffectiveRunFormat();
                ResolvedParagraphFormat pf = ed.EffectiveParagraphFormat();

                _bold.IsChecked = rf.Bold;
                _italic.IsChecked = rf.Italic;
                _underline.IsChecked = rf.Underline;
                _strike.IsChecked = rf.Strike;
                _super.IsChecked = rf.Vertical == VerticalPosition.Superscript;
                _sub.IsChecked = rf.Vertical == VerticalPosition.Subscript;

                _alLeft.IsChecked = pf.Alignment == Alignment.Left;
                _alCenter.IsChecked = pf.Alignment == Alignment.Center;
                _alRight.IsChecked = pf.Alignment == Alignment.Right;
                _alJustify.IsChecked = pf.Alignment == Alignment.Justify;
                foreach (var (value, label, item) in _alignItems)
                {
                    item.IsChecked = pf.Alignment == value;
                    // The glyph changes only on a match, so an alignment missing from the list
                    // leaves the previous glyph.
                    if (pf.Alignment == value) _alignGlyph.Text = label;
                }

                // The size shows the size as it is, even between the sizes the list offers.
                double pt = rf.FontSize;
                // Invariant culture keeps the decimal point a point in every locale: 11 gives "11"
                // and 10.5 gives "10.5". A size not in the list leaves SelectedItem null, so the
                // placeholder carries it.
                string sizeStr = pt.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                _sizeBox.SelectedItem = (_sizeBox.ItemsSource as string[])?.FirstOrDefault(s => s == sizeStr);
                _sizeBox.PlaceholderText = sizeStr;

                // The font: the name when it is one of the short list, otherwise the name shown
                // beside the box, so any font still reads plain.
                _fontBox.SelectedItem = FontFamilies.Names.FirstOrDefault(n =>
                    string.Equals(n, rf.FontFamily, StringComparison.OrdinalIgnoreCase));
                _fontBox.PlaceholderText = rf.FontFamily;

                // The style at the caret: one the list offers is selected, any other clears
                // the selection.
                string sid = ed.CurrentStyleId;
                _styleBox.SelectedItem = (_styleBox.ItemsSource as List<StyleEntry>)
                    ?.FirstOrDefault(s => string.Equals(s.Id, sid, StringComparison.OrdinalIgnoreCase));

                _colorGlyph.Foreground = new SolidColorBrush(
                    Color.FromRgb(rf.Color.R, rf.Color.G, rf.Color.B));
                // With no highlight at the caret, the chip shows the last highlight used rather
                // than going blank.
                _hlChip.Background = new SolidColorBrush(HighlightColour(rf.Highlight ?? _lastHighlight));

                // The dialogue box's own ribbon follows the same selection, so its buttons show
                // what is at the caret rather than a blank face.
                if (_mBold is not null)
                {
                    // _mBold stands for the whole dialogue-box ribbon, and the other _m controls
                    // are used without their own check.
                    _mBold.IsChecked = rf.Bold;
                    _mItalic.IsChecked = rf.Italic;
                    _mUnderline.IsChecked = rf.Underline;
                    _mSize.SelectedItem = (_mSize.ItemsSource as string[])?.FirstOrDefault(s => s == sizeStr);
                    _mSize.PlaceholderText = sizeStr;
                    _mFont.SelectedItem = FontFamilies.Names.FirstOrDefault(n =>
                        string.Equals(n, rf.FontFamily, StringComparison.OrdinalIgnoreCase));
                    _mFont.PlaceholderText = rf.FontFamily;
                    _mColorGlyph.Foreground = new SolidColorBrush(
                        Color.FromRgb(rf.Color.R, rf.Color.G, rf.Color.B));
                    _mHlChip.Background = new SolidColorBrush(HighlightColour(rf.Highlight ?? _lastHighlight));
                }

                _vSingle.IsChecked = View.Mode == ViewMode.Single;
                _vCont.IsChecked = View.Mode == ViewMode.Continuous;
                _vGrid.IsChecked = View.Mode == ViewMode.Grid;
                _vSpread.IsChecked = View.Mode == ViewMode.Facing;
                foreach (var (mode, label, item) in _viewItems)
                {
                    item.IsChecked = View.Mode == mode;
                    if (View.Mode == mode) _viewText.Text = label;
                }
            }
            finally { _syncing = false; }

            // The status update runs after the flag is cleared, outside the guarded block.
            UpdateStatus();
        }

        private void Align(Alignment a)
        {
            // Focus goes back to the page so typing carries on after a ribbon click.
            View.Editor.ApplyParagraphFormat(new ParagraphFormat { Alignment = a });
            ((InputElement)View).Focus();
        }

        /// <summary>
        /// Sets the line spacing to <paramref name="m" /> lines.
        /// </summary>
        private void Spacing(double m)
        {
            // The Multiple rule makes m a count of lines, so 1.5 gives one and a half lines.
            View.Editor.ApplyParagraphFormat(new ParagraphFormat
            {
                LineSpacingRule = LineSpacingRule.Multiple, LineSpacing = m
            });
            ((InputElement)View).Focus();
        }

        /// <summary>
        /// Sets the space above the paragraph (<paramref name="before"/>) and/or below it
        /// (<paramref name="after"/>).
        /// </summary>
        private void SpaceAround(double? before = null, double? after = null)
        {
            View.Editor.ApplyParagraphFormat(new ParagraphFormat { SpaceBefore = before, SpaceAfter = after });
            ((InputElement)View).Focus();
        }

        /// <summary>
        /// Sets how the numbered list at the caret counts: the number form and the text around
        /// the number, level by level.
        /// </summary>
        private async Task NumberingAsync()
        {
            var ed = View.Editor;
            var doc = ed.Document;
            // The list is found from the paragraph where the selection starts.
            var p = ed.Paragraphs[ed.Selection.Start.Paragraph];
            var pf = doc.ResolvedParagraphFormat(p).Resolve();
            if (pf.List != ListKind.Number)
            {
                await MessageDialog.Show(this, L.T("Numbering"),
                    L.T("Put the caret in a numbered list first, or make one with the 1. button, and then set how it counts."));
                return;
            }

            // Nine levels, each taken from the first member of the list at that level.
            var members = ed.CaretListMembers();
            var levels = new List<NumberingDialog.Level>();
            // All nine levels are always passed. A level with no member passes null to Split and
            // takes Decimal as its format.
            for (int lvl = 0; lvl < 9; lvl++)
            {
                var first = members.FirstOrDefault(x => doc.ResolvedParagraphFormat(x).Resolve().ListLevel == lvl);
                var rf = first == null ? null : (ResolvedParagraphFormat?)doc.ResolvedParagraphFormat(first).Resolve();
                var (prefix, suffix, full) = Layout.ListPatterns.Split(rf?.ListBulletText);
                levels.Add(new NumberingDialog.Level(rf?.ListNumberFormat ?? NumberFormat.Decimal,
                    prefix, suffix, full));
            }
            var chosen = await NumberingDialog.Show(this, levels);
            if (chosen is null) return;

            // The position in the returned list is the level number handed to Build.
            var formats = chosen.Select((lv, i) => (lv.Format,
                Layout.ListPatterns.Build(i, lv.Prefix, lv.Suffix, lv.Full))).ToList();
            int n = ed.ApplyListNumbering(pf.ListId, formats);
            View.Relayout(); View.InvalidateVisual();
            // The count of changed paragraphs picks the singular or plural message.
            SetMessage(L.Tn(n, "Numbering set on {0} paragraph.", "Numbering set on {0} paragraphs."));
            ((InputElement)View).Focus();
        }

        private void ToggleList(ListKind k)
        {
            ListKind cur = View.Editor.EffectiveParagraphFormat().List;
            // Choosing the kind already in place turns the list off, and choosing another kind
            // switches to it. Either way the level resets to 0.
            View.Editor.ApplyParagraphFormat(new ParagraphFormat
            {
                List = cur == k ? ListKind.None : k,
                ListLevel = 0
            });
            ((InputElement)View).Focus();
        }

        private void SetMode(ViewMode m)
        {
            View.Mode = m;
            // The mode is stored by its enum name.
            _prefs.ViewMode = m.ToString();
            SyncToolbar();
            ((InputElement)View).Focus();
        }

        /// <summary>The zoom that fills the width — or the width and the height — of the view.</summary>
        internal static double FitZoom(ViewMode mode, double widestPagePt, double pageHeightPt,
                                       double viewWidth, double viewHeight, bool wholePage)
        {
            // Page width in points becomes pixels at 96 per inch over 72 points per inch, and
            // facing mode doubles it. For a 612 pt page, pk is 816 px, and a 876 px wide view
            // gives (876 − 60) / 816 = 1.0.
            double pk = (mode == ViewMode.Facing ? 2 : 1) * widestPagePt * 96.0 / 72.0;
            double z = (viewWidth - 60) / pk;
            // Whole-page fit takes the smaller of the width and height zooms, so the page fits
            // both ways. Height is not doubled in facing mode because the pages sit side by side.
            if (wholePage) { z = Math.Min(z, (viewHeight - 60) / (pageHeightPt * 96.0 / 72.0)); }
            return z;
        }

        private void FitWidth()
        {
            Fit(wholePage: false);
        }

        private void FitPage()
        {
            Fit(wholePage: true);
        }

        private void Fit(bool wholePage)
        {
            var pages = View.Layout.Pages;
            // With no pages there is nothing to fit, and Max over an empty list would throw.
            if (pages.Count == 0) { return; }
            var vp = this.FindControl<ScrollViewer>("Scroll")!;
            // The widest page: facing pages are side by side, so the pair has the width of
            // the wider one.
            double z = FitZoom(View.Mode,
                View.Mode == ViewMode.Facing ? pages.Max(p => p.Width) : pages[0].Width,
                pages[0].Height, vp.Bounds.Width, vp.Bounds.Height, wholePage);
            // A view 60 px or narrower gives a zoom of zero or less, and that result is ignored so
            // the old zoom stays.
            if (z > 0) { View.Zoom = z; }
        }

        private void SetTheme(string name)
        {
            // The name is normalised before it is stored or compared. Menu tags must therefore use
            // the normalised form to get the check mark, and only "Dark" sets dark mode.
            _prefs.Theme = Themes.Normalize(name);
            _prefs.DarkMode = _prefs.Theme == "Dark";
            Themes.Apply(_prefs.Theme);
            foreach (var leaf in _themeMenu.Items.OfType<MenuItem>())
            {
                leaf.IsChecked = (leaf.Tag as string) == _prefs.Theme;
            }
            ((Avalonia.Visual)View).InvalidateVisual();
            // The preference is saved at once, as with the spelling and punctuation toggles.
            _prefs.Save();
            ((InputElement)View).Focus();
        }

        private void ToggleSpell()
        {
            // The preference, the menu check and the view are kept in step and saved at once.
            _prefs.SpellCheck = !_prefs.SpellCheck;
            _spellItem.IsChecked = _prefs.SpellCheck;
            View.SpellCheckEnabled = _prefs.SpellCheck;
            _prefs.Save();
        }

        private void TogglePunctuation()
        {
            _prefs.PunctuationCheck = !_prefs.PunctuationCheck;
            _punctItem.IsChecked = _prefs.PunctuationCheck;
            View.PunctuationCheckEnabled = _prefs.PunctuationCheck;
            _prefs.Save();
        }

        private void InsertContents()
        {
            // This starts the task without awaiting it, so a plain menu handler can launch it.
            _ = InsertContentsAsync();
        }

        /// <summary>
        /// Shows a citation dialogue over the window, then lays the document out again and
        /// brings the caret back into view.
        /// </summary>
        private async Task CitationWindowAsync(Window dialog)
        {
            await dialog.ShowDialog(this);
            View.Relayout();
            View.EnsureCaretVisible();
            View.InvalidateVisual();
            ((InputElement)View).Focus();
        }

        /// <summary>
        /// Opens the Mark Index Entry window beside the document, without blocking it. A second
        /// call brings the open window forward instead of opening another one.
        /// </summary>
        private void MarkIndexEntry()
        {
            // Only one Mark Index Entry window is open at a time. A repeat call focuses the open
            // one.
            if (_markEntryDialog is { } open) { open.FocusMain(); return; }
            var w = new MarkEntryDialog(View, SetMessage);
            w.Closed += (_, _) =>
            {
                // The reference check stops a window that closes late from clearing a newer one.
                if (ReferenceEquals(_markEntryDialog, w)) { _markEntryDialog = null; }
                ((InputElement)View).Focus();
            };
            _markEntryDialog = w;
            w.Show(this);
        }

        private async Task IndexAsync()
        {
            // The counts before and after mean the message appears only when an index was actually
            // added. Cancelling or editing an existing one stays silent.
            int before = CountIndexes();
            await new IndexDialog(View.Editor).ShowDialog(this);
            View.Relayout();
            View.InvalidateVisual();
            ((InputElement)View).Focus();
            UpdateStatus();
            if (CountIndexes() > before) { SetMessage(L.T("Inserted the index.")); }
        }

        private async Task CaptionAsync()
        {
            await new CaptionDialog(View.Editor, _prefs).ShowDialog(this);
            View.Relayout(); View.EnsureCaretVisible(); View.InvalidateVisual();
            ((InputElement)View).Focus();
        }

        private async Task TableOfFiguresAsync()
        {
            // As with the index, the message needs a new table of figures, not just a closed
            // dialogue.
            int before = CountCaptions();
            await new TableOfFiguresDialog(View.Editor).ShowDialog(this);
            View.Relayout();
            View.InvalidateVisual();
            ((InputElement)View).Focus();
            UpdateStatus();
            if (CountCaptions() > before)
                SetMessage(L.T("Inserted the table of figures."));
        }
    }
}
