/*
 * Builds the main window's ribbon-style toolbar in code and hooks each control to the editor, the
 * view mode or the zoom. Controls are created first, many kept in fields so other code can update
 * their state, and are then added to the "Toolbar" panel group by group, with Group or GroupRows
 * setting each group in one or two rows. Handlers that format text usually call an editor method
 * and then hand focus back to the view, so typing continues at the caret. The _syncing and
 * _syncingZoom flags keep updates made from code from being taken as user actions, and a layout
 * hook added on the first build lets the toolbar refit itself.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using TorsaLio.L10n;

namespace TorsaLio.UI;

public partial class MainWindow
{
	private void BuildToolbar()
	{
		// The null-forgiving operator assumes the layout defines a panel named "Toolbar"; if it
		// does not, the first Children.Add below throws.
		var bar = this.FindControl<Panel>("Toolbar")!;

		// Style drop-down: each entry previews its style as a line.
		_styleBox = new() { Width = 140 };
		// Each list entry is drawn as a preview line built from the document's live style table,
		// so the preview follows the current definition; a null entry passes a null style through.
		_styleBox.ItemTemplate = new FuncDataTemplate<StyleEntry>((e, _) => StylePreview.Line(e == null ? null : View.Editor.Document.Styles.Get(e.Id), View.Editor.Document.Styles, 20));
		// The closed box shows only the style's name, not the larger preview line used in the open
		// list.
		_styleBox.SelectionBoxItemTemplate = new FuncDataTemplate<StyleEntry>((e, _) => new TextBlock { Text = e?.Name ?? "" });
		RefreshStyleChoices();
		// Refresh when opened, not only when the document swaps: a style changed in Modify
		// Style has to be there under its new name.
		_styleBox.DropDownOpened += (_, _) => RefreshStyleChoices();
		// Runs on every selection change, including ones raised while the list is refilled, which
		// is why the two guards come first.
		_styleBox.SelectionChanged += (_, _) =>
		{
			// While _syncing is set the change is ignored, so setting the box from code to match
			// the caret never applies a style.
			if (_syncing || _styleBox.SelectedItem is not StyleEntry style) return;
			// Re-selecting the style the selection already has must be a no-op: applying one
			// over the whole paragraph flattens manual attributes, and stray SelectionChanged
			// events (e.g. while the list re-opens) should never re-apply on their own.
			if (string.Equals(style.Id, View.Editor.CurrentStyleId, StringComparison.OrdinalIgnoreCase)) return;
			// Focus goes back to the view after applying, so the next keystroke reaches the
			// document and not the drop-down.
			View.Editor.SetStyle(style.Id);
			View.Focus();
		};
		ToolTip.SetTip(_styleBox, L.T("Paragraph style"));
		_fontBox = MakeFontBox(190);
		_sizeBox = MakeSizeBox(70);

		// Bold/italic/underline are toggles with pressed-state feedback (IsChecked), all
		// carrying Ctrl shortcuts.
		_bold = Toggle("B", () => { View.Editor.ToggleBold(); View.Focus(); },
			tip: L.T("Bold (Ctrl+B)"), bold: true, label: L.T("Bold"));
		_italic = Toggle("I", () => { View.Editor.ToggleItalic(); View.Focus(); },
			tip: L.T("Italic (Ctrl+I)"), italic: true, label: L.T("Italic"));
		_underline = Toggle("U", () => { View.Editor.ToggleUnderline(); View.Focus(); },
			tip: L.T("Underline (Ctrl+U)"), underline: true, label: L.T("Underline"));

		// The text colour lives in the Font group beside the other character tools: a large
		// A above the caption. Generic A, never a proprietary glyph.
		_colorGlyph = new TextBlock { Text = "A", HorizontalAlignment = HorizontalAlignment.Center, FontWeight = FontWeight.Bold };
		_colorBtn = new Button { Content = Captioned(_colorGlyph, L.T("Colour")), Background = Brushes.Transparent };
		ToolTip.SetTip(_colorBtn, L.T("Text colour (documents default to black)"));
		_colorBtn.Flyout = BuildColorFlyout();

		// One toggle per alignment.
		_alLeft = Toggle("≡", () => Align(Model.Alignment.Left), L.T("Align left (Ctrl+L)"), label: L.T("Left"));
		_alCenter = Toggle("☰", () => Align(Model.Alignment.Center), L.T("Centre (Ctrl+E)"), label: L.T("Centre"));
		_alRight = Toggle("≡ ", () => Align(Model.Alignment.Right), L.T("Align right (Ctrl+R)"), label: L.T("Right"));
		_alJustify = Toggle("▤", () => Align(Model.Alignment.Justify), L.T("Justify (Ctrl+J)"), label: L.T("Justify"));

		// The page view as four toggles too.
		_vSingle = Toggle("1", () => SetMode(ViewMode.SinglePage), L.T("Single page (Ctrl+1)"), label: L.T("One page"));
		_vCont = Toggle("↕", () => SetMode(ViewMode.Continuous), L.T("Continuous pages (Ctrl+2)"), label: L.T("Scroll"));
		_vGrid = Toggle("▦", () => SetMode(ViewMode.Grid), L.T("Multiple pages overview (Ctrl+3)"), label: L.T("Pages"));
		_vSpread = Toggle("▯▯", () => SetMode(ViewMode.Spread), L.T("Two-page spread, the book open flat (Ctrl+4)"), label: L.T("Spread"));

		// ── Toolbar groups ──
		_painterBtn = Toggle("A→A", () =>
		{
			if (_painterArmed) { DisarmPainter(); SetMessage(L.T("Copy format cancelled.")); }
			else CopyFormatting();
		}, L.T("Copy format (Ctrl+Alt+C): take the look of the text at the caret — font, size, bold, colour, and the paragraph's style when nothing is selected — then select the words to give it to"), label: L.T("Copy format"), tint: TintGold);
		// A double tap keeps it armed for formatting several places (Word's double-click).
		_painterBtn.DoubleTapped += (_, _) =>
		{
			_painterSticky = true;
			if (!_painterArmed) CopyFormatting();
			_painterBtn.IsChecked = true;
			SetMessage(L.T("Copy format stays on: click or select as many places as you like. Escape or the button turns it off."));
		};

		_marksBtn = Toggle("¶", ToggleMarks, L.T("Formatting marks: paragraph ends, spaces, tabs and breaks (Ctrl+Shift+8)"), label: L.T("Marks"), tint: TintMark);
		// Starts pressed when the saved preferences show formatting marks, so the button matches
		// the view from the first frame.
		_marksBtn.IsChecked = _prefs.ShowFormattingMarks;
		_strike = Toggle("S̶", () => { View.Editor.ToggleStrike(); View.Focus(); },
			tip: L.T("Strikethrough"), label: L.T("Strike"));
		_super = Toggle("x²", () => { View.Editor.ToggleSuperscript(); View.Focus(); },
			tip: L.T("Superscript"), label: L.T("Super"));
		_sub = Toggle("x₂", () => { View.Editor.ToggleSubscript(); View.Focus(); },
			tip: L.T("Subscript"), label: L.T("Sub"));
		var grow = Btn("A+", () => { View.Editor.GrowFont(); View.Focus(); }, L.T("Grow the font"), L.T("Grow"));
		var shrink = Btn("A−", () => { View.Editor.ShrinkFont(); View.Focus(); }, L.T("Shrink the font"), L.T("Shrink"));
		// The click action is empty; the case choices are reached through the flyout set below.
		var caseBtn = Btn("Aa", () => { }, L.T("Change case"), L.T("Case"));
		var caseFly = new MenuFlyout();
		caseFly.Items.Add(new SwMenuItem { Header = L.T("UPPERCASE"), Command = new Cmd(() => ChangeCase(Editing.Editor.CaseChange.Upper)) });
		caseFly.Items.Add(new SwMenuItem { Header = L.T("lowercase"), Command = new Cmd(() => ChangeCase(Editing.Editor.CaseChange.Lower)) });
		caseFly.Items.Add(new SwMenuItem { Header = L.T("Sentence case"), Command = new Cmd(() => ChangeCase(Editing.Editor.CaseChange.Sentence)) });
		caseFly.Items.Add(new SwMenuItem { Header = L.T("Title Case"), Command = new Cmd(() => ChangeCase(Editing.Editor.CaseChange.Title)) });
		caseFly.Items.Add(new SwMenuItem { Header = L.T("tOGGLE cASE"), Command = new Cmd(() => ChangeCase(Editing.Editor.CaseChange.Toggle)) });
		caseBtn.Flyout = caseFly;
		var clear = Btn("A✕", () => { View.Editor.ClearCharacterFormatting(); View.Focus(); }, L.T("Clear formatting (Ctrl+Space) — back to the style's own look; a link stays a link"), L.T("Clear"));
		// The highlight colour has a live chip.
		_hlChip = new TextBlock { Text = L.T("ab"), HorizontalAlignment = HorizontalAlignment.Center,
			Background = new SolidColorBrush(HighlightColour(_lastHighlight)), Padding = new Thickness(4, 0) };
		var hlBtn = new Button { Content = Captioned(_hlChip, L.T("Highlight")) };
		ToolTip.SetTip(hlBtn, L.T("Highlight the selected words, or take the highlight off"));
		hlBtn.Flyout = BuildHighlightFlyout();
		var paste = Btn("📋", () => PasteAsync(), L.T("Paste (Ctrl+V); Paste Text Only is Ctrl+Shift+V"), L.T("Paste"));
		var cut = Btn("✂", () => CutAsync(), L.T(""), L.T("Cut"));
		var copy = Btn("⧉", () => CopyAsync(), L.T(""), L.T("Copy"));
		var headingNums = Btn("1.1", () => Go(HeadingNumberingAsync, L.T("Heading numbering")), L.T("Heading numbering: number every heading by its level, nine levels deep"), L.T("Outline"));
		// The indent step is 36, which the tooltip gives as half an inch, i.e. points at 72 per
		// inch; ChangeIndent(-36) moves the same amount back.
		var outdent = Btn("⇤", () => { View.Editor.ChangeIndent(-36); View.Focus(); }, L.T("Decrease indent by half an inch"), L.T("−Indent"));
		var indent = Btn("⇥", () => { View.Editor.ChangeIndent(36); View.Focus(); }, L.T("Increase indent by half an inch"), L.T("+Indent"));
		var spacingBtn = Btn("↕", () => { }, L.T("Line spacing"), L.T("Spacing"));
		var spacingFly = new MenuFlyout();
		spacingFly.Items.Add(new SwMenuItem { Header = L.T("Single"), Command = new Cmd(() => Spacing(1)) });
		spacingFly.Items.Add(new SwMenuItem { Header = "1.15", Command = new Cmd(() => Spacing(1.15)) });
		spacingFly.Items.Add(new SwMenuItem { Header = "1.5", Command = new Cmd(() => Spacing(1.5)) });
		spacingFly.Items.Add(new SwMenuItem { Header = L.T("Double"), Command = new Cmd(() => Spacing(2)) });
		// Opens the full paragraph dialog modally, owned by this window.
		spacingFly.Items.Add(new SwMenuItem { Header = L.T("Paragraph…"), Command = new Cmd(() => new ParagraphDialog(View).ShowDialog(this)) });
		spacingBtn.Flyout = spacingFly;
		var borderBtn = Btn("▣", () => Go(BordersAsync, L.T("Borders and shading")), L.T("Borders and shading for the paragraph"), L.T("Borders"));
		var find = Btn("🔍", ShowFindReplace, L.T("Find and replace (Ctrl+F)"), L.T("Find"), TintBlue);
		var spell = Btn("ab✓", () => new SpellingDialog(View).ShowDialog(this), L.T("Spelling (F7)"), L.T("Spelling"), TintGreen);
		// ── Ribbon groups: file, then clipboard with font and paragraph, the latter each
		//    set in two rows. The clipboard row carries the Format Painter beside cut,
		//    copy and paste.
		var newBtn = Btn("🗋", NewDocument, L.T("New document (Ctrl+N)"), L.T("New"));
		var openBtn = Btn("📂", () => OpenAsync(), L.T("Open a document (Ctrl+O)"), L.T("Open"), TintGold);
		var saveBtn = Btn("💾", () => SaveAsync(false), L.T("Save (Ctrl+S); Save As is Ctrl+Shift+S"), L.T("Save"), TintBlue);
		// Groups appear in the order they are added: File, Clipboard · Style, Font, Paragraph,
		// Editing · Tools.
		bar.Children.Add(Group(L.T("File"), [newBtn, openBtn, saveBtn]));

		bar.Children.Add(GroupRows(L.T("Clipboard · Style"), [paste, cut, copy, _painterBtn], [_styleBox]));
		bar.Children.Add(GroupRows(L.T("Font"),
			[_fontBox, _sizeBox, grow, shrink, caseBtn, clear],
			[_bold, _italic, _underline, _strike, _sub, _super, hlBtn, _colorBtn]));
		// The list glyph is a generic bullet, never a proprietary icon; the align one is
		// the three-bar mark every word processor uses. Neither is a logo.
		_listGlyph = new TextBlock { Text = "•", HorizontalAlignment = HorizontalAlignment.Center };
		var listBtn = new Button { Content = Captioned(_listGlyph, L.T("Lists")) };
		ToolTip.SetTip(listBtn, L.T("Lists: bullets, numbers, or numbered headings"));
		var listFly = new MenuFlyout();
		listFly.Items.Add(new SwMenuItem { Header = L.T("• Bulleted list"), Command = new Cmd(() => ToggleList(Model.ListKind.Bullet)) });
		listFly.Items.Add(new SwMenuItem { Header = L.T("1. Numbered list"), Command = new Cmd(() => ToggleList(Model.ListKind.Number)) });
		listFly.Items.Add(new SwMenuItem { Header = L.T("1.1 Heading numbering…"), Command = new Cmd(() => Go(HeadingNumberingAsync, L.T("Heading numbering"))) });
		listBtn.Flyout = listFly;
		_alignGlyph = new TextBlock { Text = "≡", HorizontalAlignment = HorizontalAlignment.Center };
		var alignBtn = new Button { Content = Captioned(_alignGlyph, L.T("Align")) };
		ToolTip.SetTip(alignBtn, L.T("Alignment: left (Ctrl+L), centre (Ctrl+E), right (Ctrl+R) or justified (Ctrl+J)"));
		// One table for the alignments: each entry's glyph and its flyout item.
		_alignItems =
		[
			(Model.Alignment.Left, "≡", new SwMenuItem { Header = L.T("Align left (Ctrl+L)") }),
			(Model.Alignment.Center, "☰", new SwMenuItem { Header = L.T("Centre (Ctrl+E)") }),
			(Model.Alignment.Right, "≡ ", new SwMenuItem { Header = L.T("Align right (Ctrl+R)") }),
			(Model.Alignment.Justify, "▤", new SwMenuItem { Header = L.T("Justify (Ctrl+J)") }),
		];
		// Radios, because exactly one alignment is in force.
		var aliFly = new MenuFlyout();
		// The glyph in each tuple is not read in this loop. Because a foreach variable is new on
		// each pass, each item's command keeps its own alignment and not the last one.
		foreach (var (a, _, mi) in _alignItems)
		{
			// Radio items in the shared "align" group show one alignment as checked at a time.
			mi.ToggleType = MenuItemToggleType.Radio;
			mi.GroupName = "align";
			mi.Command = new Cmd(() => Align(a));
			aliFly.Items.Add(mi);
		}
		alignBtn.Flyout = aliFly;
		// The paragraph tools come in two rows: first the list, indent and marks, second
		// the align, spacing and shading buttons.
		bar.Children.Add(GroupRows(L.T("Paragraph"),
			[listBtn, outdent, indent, _marksBtn],
			[alignBtn, spacingBtn, borderBtn]));
		// Find and spelling share a group with dictation and reading aloud.
		bar.Children.Add(GroupRows(L.T("Editing · Tools"), [find, spell],
			[
				Btn("🎤", Dictate,
					tip: OperatingSystem.IsWindows()
						? L.T("Dictate — opens Windows' own voice typing (Win+H); speak, and the words land at the caret")
						: L.T("Dictate — TorsaLio has no dictation of its own; click to read what this system offers"),
					label: L.T("Dictate"), tint: TintBlue),
				Btn("🔊", ToggleReadAloud, L.T("Read aloud — the system's own voices read from the cursor to the end (Ctrl+Alt+Space); Escape stops"), L.T("Read aloud"), TintBlue),
			]));

		// Rounds the current zoom to the nearest 10 percent before stepping, so zoom moves on a 10
		// percent grid. For example, zoom 1.23 gives 123, then 12.3, rounded to 12, then 120 − 10
		// = 110. Math.Round rounds halves to even, so 125 gives 12.5, rounded to 12, which leads
		// to 110.
		var zoomOut = Btn("−", () => SetZoomPercent(Math.Round(View.Zoom * 100 / 10) * 10 - 10, false), L.T("Zoom out 10%"), L.T("Smaller"));
		// The slider spans 10 to 500 percent and snaps to steps of 5, so dragging only ever yields
		// multiples of 5.
		_zoomSlider = new Slider { Minimum = 10, Maximum = 500, Width = 80, Value = View.Zoom * 100, VerticalAlignment = VerticalAlignment.Center, TickFrequency = 5, IsSnapToTickEnabled = true };
		ToolTip.SetTip(_zoomSlider, L.T("Zoom"));
		// _syncingZoom is checked so that moving the slider from code, to show the current zoom,
		// does not call SetZoomPercent again.
		_zoomSlider.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty && !_syncingZoom) SetZoomPercent(_zoomSlider.Value, true); };
		_zoomBox = new TextBox { Width = 46, Text = "100", VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
		ToolTip.SetTip(_zoomBox, L.T("Zoom percentage — type a value and press Enter"));
		_zoomBox.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Enter)
			{
				// Accepts an optional percent sign and parses with the invariant culture, so
				// "150%" gives 150 while "1,5" fails. On failure nothing is applied, but focus
				// still returns to the view.
				if (double.TryParse((_zoomBox.Text ?? "").Replace("%", "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p))
					SetZoomPercent(p, false);
				View.Focus();
				// Marking Enter as handled keeps the key from also reaching other handlers.
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				// Revert to the current zoom rather than leaving an unapplied value.
				SyncZoomControls();
				View.Focus();
				e.Handled = true;
			}
		};
		// The "+" button uses the same rounding as zoomOut, stepping up by 10 instead: 123 gives
		// 120 + 10 = 130.
		_zoomGroup = Group(L.T("Zoom"), [zoomOut, _zoomSlider, _zoomBox, new TextBlock { Text = "%", VerticalAlignment = VerticalAlignment.Center }, Btn("+", () => SetZoomPercent(Math.Round(View.Zoom * 100 / 10) * 10 + 10, false), L.T("Zoom in 10%"), L.T("Larger")),
			Btn(L.C("button", "Fit"), FitWidth, L.T("Fit page width"), L.T("Width"))]);
		BuildStatusTools(zoomOut);

		// The caption shows the editor's current author name, the name put on tracked changes and
		// comments.
		_nameCap = new TextBlock { Text = View.Editor.Author, Classes = { "who" }, HorizontalAlignment = HorizontalAlignment.Center };
		_nameBtn = new Button { Padding = new Thickness(6, 0), MinHeight = 0, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
			Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { new TextBlock { Text = "👤", VerticalAlignment = VerticalAlignment.Center }, _nameCap } } };
		ToolTip.SetTip(_nameBtn, L.T("The name that goes on your tracked changes and comments. Click to change it (Tools ▸ Preferences)."));
		_nameBtn.Click += (_, _) => Go(PreferencesAsync, L.T("Preferences"));
		_nameCap.VerticalAlignment = VerticalAlignment.Center;

		// The name button goes on the separate QuickBar panel, not in the toolbar groups.
		this.FindControl<Panel>("QuickBar")!.Children.Add(_nameBtn);
		// Runs only after every group is in the bar, so naming and labelling can reach all of the
		// controls created above.
		NameForScreenReaders(bar);
		ApplyToolbarLabels();
		// The count grows on each call, so it tells how many times the toolbar has been built.
		_toolbarBuilds++;

		// The toolbar refits after its layout updates, hooked once.
		if (!_toolbarFitHooked && bar is WrapPanel fitted && !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS())
		{
			// Set before hooking so that later rebuilds do not add a second LayoutUpdated handler.
			// The hook is added only when the bar is a WrapPanel and the platform is neither
			// Android nor iOS.
			_toolbarFitHooked = true;
			fitted.LayoutUpdated += (_, _) => FitToolbar(fitted);
		}
	}
}
