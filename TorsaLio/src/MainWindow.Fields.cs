/*
 * Covers several main-window commands: choosing the length unit for the rulers, building the
 * Navigator outline, toggling focus mode, inserting notes, dates and fields, and opening context
 * menus. A unit choice goes from a menu item to SetUnit, which saves the preference, and then to
 * ApplyUnit, which updates Ui.Unit, both rulers and the menu ticks. RefreshNavigator builds list
 * items tagged with paragraph indexes, and SyncNavigator then selects the heading above the caret.
 * The shared _syncingNav flag marks these selection changes as programmatic, so
 * JumpToNavigatorItem does not treat them as user clicks and move the caret. The field and note
 * commands call the editor, relayout or repaint the view as needed, return focus to it and report
 * through SetMessage.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using CM = Avalonia.Controls.ContextMenu;

namespace TorsaLio.UI
{
    /// <summary>The main window: view, toolbars and menus that route commands to the editor.</summary>
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------------------ lengths (ruler)

        void SetUnit(LengthUnit? unit)
        {
            // Stores the unit as its abbreviation; null or any unit not listed here stores an
            // empty string, and the unit actually applied comes from _prefs.EffectiveUnit, not
            // from the argument.
            _prefs.Units = unit == LengthUnit.Inches ? "in"
                : unit == LengthUnit.Centimetres ? "cm"
                : unit == LengthUnit.Millimetres ? "mm"
                : unit == LengthUnit.Points ? "pt" : "";
            _prefs.Save();
            ApplyUnit(_prefs.EffectiveUnit);
            // Reads Ui.Unit, which ApplyUnit has just set, so the message names the unit in effect
            // rather than the raw choice.
            SetMessage(L.T("Lengths are now shown in {0}.", L.T(Length.Name(Ui.Unit))));
            View.Focus();
        }

        /// <summary>
        /// The menu ticks compare each item's Tag with _prefs.Units, not with the unit argument, so
        /// _prefs.Units must be set before this runs.
        /// </summary>
        private void ApplyUnit(LengthUnit unit)
        {
            Ui.Unit = unit;                                       // the new default for sections and styles
            var ruler = this.FindControl<RulerView>("Ruler")!;
            ruler.Unit = unit;
            ruler.InvalidateVisual();
            var vr = this.FindControl<VerticalRulerView>("VRuler")!;
            vr.Unit = unit;
            vr.InvalidateVisual();
            // Stays null until UnitsMenu has built the menu, so the ticks are only refreshed once
            // that menu exists.
            if (_unitsMenu != null)
                foreach (MenuItem item in _unitsMenu.Items.OfType<MenuItem>())
                    item.IsChecked = item.Tag is string a && a == _prefs.Units;
        }

        private MenuItem UnitsMenu()
        {
            // Kept in _unitsMenu so ApplyUnit can re-tick its items; each item's Tag holds its
            // abbreviation for that comparison.
            _unitsMenu = new SwMenuItem { Header = L.T("_Units") };
            foreach (var (en, abbrev) in UnitChoices)
            {
                var a = abbrev;
                _unitsMenu.Items.Add(new SwMenuItem
                {
                    Header = L.T(en), Tag = abbrev, ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = abbrev == _prefs.Units,
                    Command = new Cmd(() => SetUnit(Length.FromAbbrev(a))),
                });
            }
            return _unitsMenu;
        }

        /// <summary>The unit choices as a right-click menu, its ticks refreshed each time it opens.</summary>
        private CM UnitsContextMenu()
        {
            var cm = new CM();
            // These items carry no Tag and use Click instead of Command, so the Opening handler
            // below has to recover each item's unit from its header.
            foreach (var (en, abbrev) in UnitChoices)
            {
                var a = abbrev;
                var item = new SwMenuItem
                {
                    Header = L.T(en), ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = abbrev == _prefs.Units,
                };
                item.Click += (_, _) => SetUnit(Length.FromAbbrev(a));
                cm.Items.Add(item);
            }
            cm.Opening += (_, _) =>
            {
                // An item is ticked when its header equals the translated label of a UnitChoices
                // entry whose code matches the stored _prefs.Units.
                foreach (var item in cm.Items.OfType<MenuItem>())
                    item.IsChecked = item.Header is string s
                        && Array.Exists(UnitChoices, c => L.T(c.Label) == s && c.Code == _prefs.Units);
            };
            return cm;
        }

        // ------------------------------------------------------------------ Navigator

        private void RefreshNavigator()
        {
            // A hidden Navigator is not rebuilt at all.
            if (!_prefs.ShowNavigator) return;
            var list = this.FindControl<ListBox>("NavList")!;
            var empty = this.FindControl<TextBlock>("NavEmpty")!;
            // When FillNavigatorResults returns true, the list keeps what that call put in it and
            // no outline is built.
            if (FillNavigatorResults(list, this.FindControl<TextBlock>("NavHead")!, empty))
                return;
            empty.Text =
                L.T("Nothing is styled as a heading yet. Give a chapter title a Heading style (the style box on the toolbar) and it appears here.");
            var doc = View.Editor.Document;
            var layout = View.Layout;
            var items = new List<ListBoxItem>();
            for (int i = 0; i < doc.Paragraphs.Count; i++)
            {
                var p = doc.Paragraphs[i];
                int level = doc.Styles.OutlineLevel(p.StyleId);
                // Paragraphs with no outline level are listed only if they carry TC entries; the
                // first entry's level is used, raised to at least 1, so a TC level of 0 becomes 1.
                if (level < 1)
                {
                    if (p.TcEntries.Count == 0) continue;            // a built-up heading keeps a body style
                    level = Math.Max(1, p.TcEntries[0].Level);       // behind it, so it is judged by its marks
                }
                string text = p.Text.Trim();
                // Headings that are blank after trimming are left out.
                if (text.Length == 0) continue;
                // Titles longer than 70 characters keep their first 67 and gain an ellipsis, so
                // the shown text is 68 characters long.
                if (text.Length > 70) text = text[..67] + "…";
                // PageOfParagraph is shifted by one for display; the check below leaves the page
                // column blank when that sum is not positive.
                int page = layout.PageOfParagraph(i) + 1;
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var title = new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(10 + 14 * Math.Min(8, level - 1), 3, 4, 3),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    FontWeight = level == 1 ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal,
                };
                var pageNo = new TextBlock { Text = page > 0 ? page.ToString() : "", Opacity = 0.55,
                    Margin = new Thickness(4, 3, 8, 3) };
                Grid.SetColumn(pageNo, 1);
                grid.Children.Add(title);
                grid.Children.Add(pageNo);
                // The Tag holds the paragraph index; JumpToNavigatorItem and SyncNavigator both
                // read it.
                var item = new ListBoxItem { Content = grid, Tag = i, Padding = new Thickness(0) };
                // The tooltip shows the full trimmed text, including whatever the truncation above
                // cut off.
                ToolTip.SetTip(item, p.Text.Trim());
                items.Add(item);
            }
            // Replacing ItemsSource can change the selection; the flag stops JumpToNavigatorItem
            // from moving the caret in response.
            _syncingNav = true;
            try { list.ItemsSource = items; empty.IsVisible = items.Count == 0; }
            finally { _syncingNav = false; }
            // After a rebuild, the heading at the caret is selected again.
            SyncNavigator();
        }

        private void JumpToNavigatorItem()
        {
            // Ignores selection changes that RefreshNavigator or SyncNavigator make themselves.
            if (_syncingNav) return;
            var list = this.FindControl<ListBox>("NavList")!;
            // a Find result — jump to its place
            if (list.SelectedItem is ListBoxItem { Tag: FoundHit } hit)
            {
                // Remembers which result was chosen before jumping to it.
                _navResultAt = list.SelectedIndex;
                GoToResult(hit);
                return;
            }
            if (list.SelectedItem is not ListBoxItem { Tag: int i }) return;
            // The list may have been built before the document changed, so an index past the end
            // is ignored.
            if (i < 0 || i >= View.Editor.Document.Paragraphs.Count) return;
            // Puts the caret at the start of the heading paragraph in the body text.
            View.Editor.SetCaret(EditContext.Body, new DocPosition(i, 0));
            View.EnsureCaretVisible();
            View.Focus();
        }

        /// <summary>Highlights in the Navigator the heading the cursor is under, scrolling it into view.</summary>
        private void SyncNavigator()
        {
            // Does nothing while a Navigator search is entered, so a chosen result is not replaced
            // by the heading at the caret.
            if (!_prefs.ShowNavigator || _syncingNav || NavigatorSearch.Length > 0) return;   // search results stay
            var list = this.FindControl<ListBox>("NavList")!;
            if (list.ItemsSource is not List<ListBoxItem> items || items.Count == 0) return;
            if (View.Editor.Context != EditContext.Body) return;
            int caret = View.Editor.Selection.Active.Paragraph;
            ListBoxItem? pick = null;
            foreach (var item in items)
            {
                // Items are in paragraph order, so the last one at or before the caret is the
                // heading above it; with headings at 2, 9 and 15 and the caret in 11, item 9 is
                // picked and the loop stops at 15.
                if (item.Tag is int i && i <= caret) pick = item; else if (item.Tag is int j && j > caret) break;
            }
            // A caret above the first heading gives no pick, and the selection is left as it is.
            if (pick == null || list.SelectedItem == pick) return;
            _syncingNav = true;
            try { list.SelectedItem = pick; list.ScrollIntoView(pick); }
            finally { _syncingNav = false; }
        }

        private void ToggleFocus()
        {
            _focus = !_focus;
            // ApplyChrome runs after _focus has been flipped, so it sees the new mode.
            ApplyChrome();
            if (_focus)
            {
                // The previous window state is saved so that leaving focus mode can restore it.
                _stateBefore = WindowState;
                WindowState = WindowState.FullScreen;     // distraction-free = full screen
            }
            else
                WindowState = _stateBefore == WindowState.FullScreen ? WindowState.Maximized : _stateBefore;
            View.Focus();
        }

        // ------------------------------------------------------------------ insert: fields, dates, notes

        private void InsertNote(bool endnote)
        {
            var note = View.Editor.InsertFootnote(endnote);       // the mark where the cursor was
            // A null note means the editor refused the cursor's place; the messages name the
            // places that are not allowed.
            if (note == null)
            {
                SetMessage(endnote ? L.T("An endnote goes in the body text — not inside a table, a header or another note.")
                    : L.T("A footnote goes in the body text — not inside a table, a header or another note."));
                return;
            }
            View.EnterNote(note);                          // the cursor goes straight into the note
            View.Focus();
            SetMessage((endnote ? L.T("Type the endnote.") : L.T("Type the footnote."))
                + L.T(" Press Escape, or click in the body, to go back to the text."));
        }

        private void GoToNote()
        {
            // While Editor.Band is set, this command leaves it through LeaveBand instead of
            // looking for a note mark.
            if (View.Editor.Band != null) { View.LeaveBand(); View.Focus(); return; }
            var note = View.Editor.NoteAtCaret();
            if (note == null)
            {
                SetMessage(L.T("Put the caret beside a footnote mark first."));
                return;
            }
            View.EnterNote(note);
            View.Focus();
        }

        /// <summary>Inserts the date or the time as text, formatted for the document's language.</summary>
        private void InsertDate(string kind)
        {
            string language = View.Editor.Document.Info.Language;
            CultureInfo culture;
            // An empty document language falls back to the current culture, and so does a name
            // that GetCultureInfo rejects by throwing.
            try
            { culture = string.IsNullOrWhiteSpace(language) ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(language); }
            catch { culture = CultureInfo.CurrentCulture; }
            var now = DateTime.Now;
            // "iso" uses a fixed pattern instead of the culture's date format; an unrecognised
            // kind falls back to the culture's full date with short time ("f").
            string text = kind switch
            {
                "long" => now.ToString("D", culture),
                "short" => now.ToString("d", culture),
                "iso" => now.ToString("yyyy-MM-dd"),
                "time" => now.ToString("t", culture),
                _ => now.ToString("f", culture),
            };
            View.Editor.InsertText(text, false);
            View.Focus();
        }

        /// <summary>
        /// Passes the instruction of the field at the caret, or null when there is none, to
        /// FieldDialog.Show.
        /// </summary>
        private Task FieldAsync() =>
            FieldDialog.Show(this, View, SetMessage, View.Editor.FieldAtCaret()?.Instruction);

        private void InsertQuickField(string instruction)
        {
            // The field is inserted with "…" as its result text; false means the editor rejected
            // the cursor's place.
            if (!View.Editor.InsertField(instruction, "…"))
            {
                SetMessage(L.T("A field cannot go there — put the cursor in the body text, outside tables, headers and notes."));
                View.Focus();
                return;
            }
            // A new field changes the text, so the view is laid out again before it is repainted.
            View.Relayout();
            View.InvalidateVisual();
            View.Focus();
            SetMessage(L.T("Field inserted: {0}", instruction));
        }

        private void UpdateFields(bool all)
        {
            var (updated, kept, locked) = View.Editor.UpdateFields(all);
            View.Relayout();
            View.InvalidateVisual();
            View.Focus();
            // All three counts being zero means the editor found no fields to act on.
            if (updated + kept + locked == 0)
            {
                SetMessage(L.T("There is no field to update."));
                return;
            }
            // The updated count is always reported, even when it is 0; for example, 3 updated and
            // 1 locked gives "3 fields updated; 1 locked field left as it is."
            var parts = new List<string> { L.Tn(updated, "{0} field updated", "{0} fields updated", updated) };
            if (locked > 0)
                parts.Add(L.Tn(locked, "{0} locked field left as it is", "{0} locked fields left as they are", locked));
            if (kept > 0)
                parts.Add(L.Tn(kept, "{0} field TorsaLio does not compute kept as the file had it",
                    "{0} fields TorsaLio does not compute kept as the file had them", kept));
            SetMessage(string.Join("; ", parts) + ".");
        }

        private void ToggleFieldCodes(bool all)
        {
            if (!View.Editor.ToggleFieldCodes(all))
            {
                SetMessage(all ? L.T("There is no field in the document.")
                    : L.T("Put the cursor on a field first — Next Field (F11) finds one."));
                View.Focus();
                return;
            }
            View.Relayout();
            View.InvalidateVisual();
            View.Focus();
            // && binds tighter than ||, so the message says codes are shown when the field at the
            // caret shows its code, or when all fields were toggled and the document has any
            // field.
            SetMessage(View.Editor.FieldCodeShownAtCaret() || all && View.Editor.Fields().Count > 0
                ? L.T("Field codes shown — edit the words between the braces; Shift+F9 shows the result again.")
                : L.T("Field results shown."));
        }

        private void LockField(bool locked)
        {
            if (!View.Editor.LockField(locked))
            {
                SetMessage(L.T("Put the cursor on a field first — Next Field (F11) finds one."));
                View.Focus();
                return;
            }
            // Locking changes only a field's state, not its text, so the view is repainted without
            // a relayout.
            View.InvalidateVisual();
            View.Focus();
            SetMessage(locked ? L.T("Field locked: it keeps its text until it is unlocked (Ctrl+Shift+F11).")
                : L.T("Field unlocked."));
        }

        private void GoToField(bool forward)
        {
            if (!View.Editor.GoToField(forward))
            {
                SetMessage(forward ? L.T("No field after the cursor.") : L.T("No field before the cursor."));
                View.Focus();
                return;
            }
            View.EnsureCaretVisible();
            View.InvalidateVisual();
            View.Focus();
            // Names the instruction of the field the caret moved to, or shows an empty name if
            // FieldAtCaret returns null.
            SetMessage(L.T("Field: {0}", View.Editor.FieldAtCaret()?.Instruction.Trim() ?? ""));
        }

        // ------------------------------------------------------------------ context menus

        private void ShowContextMenu(DocPosition pos, string? misspelled, Point at)
        {
            if (InputTrace.Enabled)
                InputTrace.Log($"window: building the menu (on a flagged word: {misspelled != null})");
            var menu = BuildContextMenu(pos, misspelled);
            if (InputTrace.Enabled)
                InputTrace.Log($"window: menu built, {menu.Items.Count} items");
            // A menu opened from the keyboard is placed at the given caret point; a pointer-opened
            // menu passes null and keeps the default placement.
            OpenContextMenu(menu, View.ContextByKeyboard ? at : null);
            // The mini toolbar is shown at the same point, alongside the menu.
            ShowMiniBar(at, menu);
            if (InputTrace.Enabled)
                InputTrace.Log($"window: mini toolbar shown; menu open now: {menu.IsOpen}");
        }

        private void OpenContextMenu(CM menu, Point? atCaret)
        {
            try
            {
                // A different menu that is still open is closed first, and any exception thrown
                // while closing it is ignored.
                var open = _openContext;
                if (open != null && open.IsOpen && open != menu)
                    open.Close();
            }
            catch { }
            _openContext = menu;
            ScreenFit.FitContextMenu(menu, this);
            // Anchors a 1×1 rectangle at the caret point and places the menu below it.
            if (atCaret is Point p)
            {
                menu.Placement = PlacementMode.Bottom;
                menu.PlacementRect = new Rect(p.X, p.Y, 1, 1);
            }
            // Counts every time a context menu is opened.
            ContextOpens++;
            if (InputTrace.Enabled)
            {
                // The trace handlers are attached only if tracing is enabled when the menu opens.
                menu.Opened += (_, _) => InputTrace.Log("menu: OPENED");
                menu.Closed += (_, _) => InputTrace.Log("menu: CLOSED");
                InputTrace.Log($"window: opening the menu ({(atCaret == null ? "at the pointer" : "at the caret")}); window active: {IsActive}");
            }
            menu.Open(View);
            if (InputTrace.Enabled)
                InputTrace.Log($"window: Open returned; menu open: {menu.IsOpen}");
        }
    }
}
