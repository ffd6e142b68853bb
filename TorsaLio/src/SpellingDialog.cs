using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Spelling;
using static TorsaLio.UI.Ui;
using L = TorsaLio.L10n.L;

namespace TorsaLio.UI;

/// <summary>Spelling check, one unknown word at a time (Word's dialogue): the word with its sentence, the
/// spell checker's suggestions, a change-to box, Ignore / Ignore All / Add / Change / Close. The check runs across
/// ALL the stories the editor has, saying which one each word is in.</summary>
public sealed class SpellingDialog : Window
{
    public SpellingDialog(DocumentView view)
    {
        this.view = view;
        NameOnShow(this);
        Title = L.T("Spelling");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        ed = view.Editor;
        _checker = view.SpellChecker;
        heading = new TextBlock
        {
            Text = _checker.IsAvailable
                ? L.T("Not in dictionary ({0}):", _checker.LanguageTag)
                : L.T("Spell checking is not available on this system."),
        };
        word = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 16 };
        context = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 470, Foreground = Avalonia.Media.Brushes.Gray };
        suggestions = new ListBox { Height = 140, Width = 300 };
        replaceBox = new TextBox { Width = 300 };

        // Start where the text is being read, so the first word found is the first unknown one after the caret.
        originCtx = ed.Context;
        originPos = ed.Selection.Start;
        cursorCtx = originCtx;
        cursor = originPos;
        wrapped = false;
        current = null;

        suggestions.SelectionChanged += (_, _) =>
        {
            if (suggestions.SelectedItem is string s) replaceBox.Text = s;
        };

        var panel = Column();
        panel.Children.Add(heading);
        panel.Children.Add(word);
        panel.Children.Add(context);
        panel.Children.Add(Labeled(L.T("Suggestions:"), suggestions));
        panel.Children.Add(Labeled(L.T("Change to:"), replaceBox));
        panel.Children.Add(Buttons(
            Button(L.T("Ignore"), IgnoreOnce),
            Button(L.T("Ignore All"), IgnoreAll),
            Button(L.T("Add"), AddToDictionary),
            Button(L.T("Change"), ChangeIt, isDefault: true),
            Button(L.T("Close"), Close)));
        // "Word List…" belongs with the spelling controls, so it goes on its own right-aligned row above the buttons.
        var more = Row();
        more.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        more.Children.Add(Button(L.T("Word List…"), () => new WordListDialog(view).ShowDialog(this)));
        // Inserted before the last child, the button row, so the Word List row sits directly above
        // the buttons.
        panel.Children.Insert(panel.Children.Count - 1, more);
        Content = Scrolling(panel);

        // The first search waits until the window has opened, so the first finding is selected and
        // scrolled to with the dialogue already showing.
        Opened += (_, _) => NextWord();
    }

    private readonly DocumentView view;
    private readonly ISpellChecker _checker;
    private readonly Editing.Editor? ed;
    private readonly TextBlock word, context, heading;
    private readonly ListBox suggestions;
    private readonly TextBox replaceBox;

    // The scan: where to look next (always the END of the last finding, so nothing is flagged twice), where it
    // began (so the end of the check is known), and whether it has wrapped back round to the earlier text.
    private EditContext cursorCtx;
    private DocPosition cursor;
    private readonly EditContext originCtx;
    private DocPosition originPos;
    private bool wrapped;
    private ProofHit? current;

    private void NextWord()
    {
        // With no spell checker there is never a hit, so the dialogue goes straight to "complete"
        // under the "not available" heading.
        var hit = _checker.IsAvailable
            ? ProofingScan.Next(ed!.Document, _checker, view.IgnoredWords,
                cursorCtx, cursor, originCtx, originPos, wrapped)
            : null;
        if (hit is null)
        {
            current = null;
            word.Text = L.T("Spelling check complete.");
            context.Text = "";
            suggestions.ItemsSource = null;
            replaceBox.Text = "";
            return;
        }

        current = hit;
        // Once any finding comes from wrapped-round text, later scans are told so, and the check
        // can end at the origin.
        wrapped = wrapped || hit.Wrapped;
        // Show the word where it is — selected, with the caret there and the page scrolled to it — so the translator
        // decides with the text underneath, not a sentence fragment off to one side. Jumping between stories is
        // fine; what matters is that the change this dialogue offers can only ever be made to a word this check
        // found, in the story it was found in.
        if (!hit.Context.Equals(ed!.Context)) ed.SetCaret(hit.Context, new DocPosition(hit.Paragraph, hit.Start));
        // The caret moves only when the word is in another story; the selection is then made in
        // whichever story is now active.
        ed.SetSelection(new DocPosition(hit.Paragraph, hit.Start), new DocPosition(hit.Paragraph, hit.Start + hit.Length));
        view.EnsureCaretVisible();
        view.InvalidateVisual();
        heading.Text = L.T("Not in dictionary ({0}):", hit.Language ?? _checker.LanguageTag);
        word.Text = hit.Word;
        var text = ed.Paragraphs[hit.Paragraph].Text;
        // This shows up to 40 characters either side, clamped to the paragraph. For example, a
        // word at 10 of length 5 in a 100-character paragraph shows characters 0 to 55.
        int a = Math.Max(0, hit.Start - 40), b = Math.Min(text.Length, hit.Start + hit.Length + 40);
        context.Text = (hit.Kind switch
        {
            global::TorsaLio.Model.StoryKind.Cell => L.T("In a table cell: "),
            global::TorsaLio.Model.StoryKind.TextBox => L.T("In a text box: "),
            global::TorsaLio.Model.StoryKind.Note => L.T("In a note: "),
            global::TorsaLio.Model.StoryKind.Header => L.T("In a header: "),
            global::TorsaLio.Model.StoryKind.Footer => L.T("In a footer: "),
            _ => "",
        }) + "…" + text.Substring(a, b - a) + "…";
        var sug = _checker.Suggest(hit.Word, hit.Language);
        suggestions.ItemsSource = sug;
        suggestions.SelectedIndex = sug.Count > 0 ? 0 : -1;
        // With no suggestions the box holds the word itself, so Change without editing writes back
        // the same text.
        replaceBox.Text = sug.FirstOrDefault() ?? hit.Word;
        // Resume after this word when asked for the next one.
        cursorCtx = hit.Context;
        cursor = new DocPosition(hit.Paragraph, hit.Start + hit.Length);
    }

    private void ChangeIt()
    {
        if (current is null) return;
        var replacement = replaceBox.Text ?? "";
        ed!.SetSelection(new DocPosition(current.Paragraph, current.Start),
            new DocPosition(current.Paragraph, current.Start + current.Length));
        ed.InsertText(replacement, false);
        // If the word sat in the story being read from, earlier text has moved by the change's length — the place to
        // resume from moves with it, or the next finding can land back inside this one.
        if (current.Context.Equals(originCtx) && current.Paragraph == originPos.Paragraph && current.Start < originPos.Offset)
            originPos = new DocPosition(originPos.Paragraph, Math.Max(0, originPos.Offset + replacement.Length - current.Length));
        cursorCtx = ed.Context;
        // Resume from the caret after the insert, because the stored end of the word is wrong once
        // the replacement's length differs.
        cursor = ed.Selection.Active;
        NextWord();
    }

    private void IgnoreOnce() => NextWord();

    private void IgnoreAll()
    {
        // The guard matters: once the check is complete, word.Text holds the "complete" message,
        // which must not be ignored.
        if (current is not null) view.IgnoreWord(word.Text ?? "");
        NextWord();
    }

    private void AddToDictionary()
    {
        if (current is not null)
        {
            _checker.Add(word.Text ?? "");
            // Drops the view's cached spelling results, which were worked out before the word was
            // added.
            view.ClearSpellingCache();
        }
        NextWord();
    }
}
