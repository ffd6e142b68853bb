using Avalonia.Controls;
using Avalonia.Media;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Spelling;
using static TorsaLio.UI.Ui;
using L = TorsaLio.L10n.L;

namespace TorsaLio.UI;

/// <summary>Punctuation check: runs through every story the editor has, the way the spell check does, one mark at a
/// time. Like the spelling dialogue it makes no silent correction: it shows each mark with its story and its context,
/// offers the fix, and can be told to ignore the mark.</summary>
public sealed class PunctuationDialog : Window
{
    // The word/sentence the warning is about, and the words the change is offered in — the same fields the spelling
    // dialogue shows, so the two read alike.
    private readonly DocumentView _view;
    private readonly TextBlock _heading, _marked, _context;
    private readonly TextBox _replaceBox;
    private EditContext _originCtx, _cursorCtx;
    private DocPosition _originPos, _cursor;
    private bool _wrapped;

    /// <summary>The mark shown in the dialogue right now (null once there are no more).
    /// Public so a test can drive the dialogue through its change-to box and its buttons.</summary>
    public PunctuationHit? Current { get; private set; }

    /// <summary>The warning now shown, for the test: what is shown is exactly what will be changed if Change is used.</summary>
    public string HeadingText => _heading.Text ?? "";

    /// <summary>The change-to box — pre-filled with what the check offers, and what Change replaces the mark with.</summary>
    public string ChangeTo { get => _replaceBox.Text ?? ""; set => _replaceBox.Text = value; }

    public PunctuationDialog(DocumentView view)
    {
        _heading = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 470 };
        _marked = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 16 };
        _context = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 470, Foreground = Brushes.Gray };
        _replaceBox = new TextBox { Width = 300 };

        _view = view;
        NameOnShow(this);
        Title = L.T("Punctuation");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Start where the text is being read, so the first mark found is the first after the caret.
        var ed = view.Editor;
        // Origin and cursor both begin at the caret's story and the start of its selection.
        _originCtx = _cursorCtx = ed.Context;
        _originPos = _cursor = ed.Selection.Start;

        var panel = Column();
        panel.Children.Add(_heading);
        panel.Children.Add(_marked);
        panel.Children.Add(_context);
        panel.Children.Add(Labeled(L.T("Change to:"), _replaceBox));
        panel.Children.Add(Buttons(
            Button(L.T("Ignore"), Next),
            Button(L.T("Ignore This Mark"), IgnoreMark),
            Button(L.T("Change"), Change, isDefault: true),
            Button(L.T("Close"), Close)));
        Content = Scrolling(panel);

        Opened += (_, _) => Next();
    }

    /// <summary>Find and show the next mark, from where the last one left off.</summary>
    public void Next()
    {
        var ed = _view.Editor;
        var hit = PunctuationScan.Next(ed.Document, _view.IgnoredPunctuation, _view.PunctuationLanguage,
            _cursorCtx, _cursor, _originCtx, _originPos, _wrapped);
        if (hit is null)
        {
            Current = null;
            _heading.Text = L.T("Punctuation check complete.");
            _marked.Text = "";
            _context.Text = "";
            _replaceBox.Text = "";
            return;
        }

        Current = hit;
        // Once set, this stays set: after one wrapped finding every later scan knows it is in the
        // earlier text and can stop at the origin.
        _wrapped = _wrapped || hit.Wrapped;
        var issue = hit.Issue;
        // Show the mark where it is — selected, with the caret there and the page scrolled to it — so the change
        // happens with the line around it in view, in whichever story it was found in.
        if (!hit.Context.Equals(ed.Context)) ed.SetCaret(hit.Context, new DocPosition(hit.Paragraph, issue.Start));
        ed.SetSelection(new DocPosition(hit.Paragraph, issue.Start), new DocPosition(hit.Paragraph, issue.Start + issue.Length));
        _view.EnsureCaretVisible();
        _view.InvalidateVisual();

        // The mark, the warning about it, and ~40 characters either side — so it can be read in its own line.
        var text = ed.Paragraphs[hit.Paragraph].Text;
        // The issue range is clamped to the paragraph so Substring cannot run past it. For
        // example, with text length 20, Start 18 and Length 5, s is 18 and e is 20.
        int s = Math.Min(issue.Start, text.Length), e = Math.Min(issue.Start + issue.Length, text.Length);
        _heading.Text = issue.Message;
        _marked.Text = "“" + text.Substring(s, e - s) + "”";
        // The context uses the clamped bounds, with at most 40 characters either side.
        int a = Math.Max(0, s - 40), b = Math.Min(text.Length, e + 40);
        _context.Text = (hit.Kind switch
        {
            StoryKind.Cell => L.T("In a table cell: "),
            StoryKind.TextBox => L.T("In a text box: "),
            StoryKind.Note => L.T("In a note: "),
            StoryKind.Header => L.T("In a header: "),
            StoryKind.Footer => L.T("In a footer: "),
            _ => "",
        }) + "…" + text.Substring(a, b - a) + "…";
        // With no replacement offered, the box holds the mark itself, so Change without editing
        // puts back the same text.
        _replaceBox.Text = issue.Replacement ?? text.Substring(s, e - s);
        // Resume after THIS mark for the next Next — the change, when made, happens inside the paragraph and is
        // re-anchored then the same way the spelling dialogue re-anchors its origin.
        _cursorCtx = hit.Context;
        _cursor = new DocPosition(hit.Paragraph, issue.Start + issue.Length);
    }

    /// <summary>Make the change the translator agreed to — replace the mark with what is in the box — then move on.
    /// Empty the box and it takes the mark out; nothing prints in its place.</summary>
    public void Change()
    {
        var hit = Current;
        if (hit is null) return;
        var ed = _view.Editor;
        var issue = hit.Issue;
        var replacement = _replaceBox.Text ?? "";
        ed.SetSelection(new DocPosition(hit.Paragraph, issue.Start), new DocPosition(hit.Paragraph, issue.Start + issue.Length));
        // An empty box deletes the mark instead of inserting an empty string.
        if (replacement.Length == 0) ed.DeleteSelection();
        else ed.InsertText(replacement, false);
        // Same re-anchoring as spelling. For example, with origin offset 30 and a 3-character mark
        // at 12 replaced by 1 character, the origin becomes 28. Max stops it going below zero.
        if (hit.Context.Equals(_originCtx) && hit.Paragraph == _originPos.Paragraph && issue.Start < _originPos.Offset)
            _originPos = new DocPosition(_originPos.Paragraph, Math.Max(0, _originPos.Offset + replacement.Length - issue.Length));
        _cursorCtx = ed.Context;
        // Resume from the caret after the edit, because the mark's stored end no longer holds once
        // the length has changed.
        _cursor = ed.Selection.Active;
        Next();
    }

    /// <summary>Stop finding this one and move on. Never changes the text.</summary>
    public void IgnoreMark()
    {
        // Guarded so nothing is recorded once the check is complete and Current is null.
        if (Current is not null) _view.IgnorePunctuation(Current.Issue);
        Next();
    }
}
