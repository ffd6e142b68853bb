using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Spelling;
using static TorsaLio.UI.Ui;

namespace TorsaLio.UI;

/// <summary>The thesaurus: the word at (or selected in) the text fetched to replace with one of its synonyms,
/// or any word you like fetched to look it up. A capitalised word keeps its capital.</summary>
public static class ThesaurusDialog
{
    public static async Task Show(Avalonia.Controls.Window owner, DocumentView view, Action<string> status)
    {
        Editor ed = view.Editor;
        DocPosition a, b;
        // A selection is used only when it stays in one paragraph. Otherwise the word around the
        // selection's start is used.
        if (!ed.Selection.IsEmpty && ed.Selection.Start.Paragraph == ed.Selection.End.Paragraph) (a, b) = (ed.Selection.Start, ed.Selection.End);
        else (a, b) = ed.WordAt(ed.Selection.Start);
        var paragraph = a.Paragraph < ed.Paragraphs.Count ? ed.Paragraphs[a.Paragraph] : null;
        // Offsets are clamped to the paragraph length so Substring never throws: with text length
        // 5, a at 3 and b at 9, it takes Substring(3, 2).
        string original = paragraph is null ? ""
            : paragraph.Text.Substring(Math.Min(a.Offset, paragraph.Text.Length), Math.Min(b.Offset, paragraph.Text.Length) - Math.Min(a.Offset, paragraph.Text.Length)).Trim();

        // This is the run's language, then the document's, then en-US. The next line also catches
        // a blank document language.
        string language = LanguageAt(paragraph, a.Offset) ?? ed.Document.Info.Language ?? "en-US";
        if (string.IsNullOrWhiteSpace(language)) language = "en-US";

        StackPanel column = Column(8);
        TextBox box = Box(original, 300);
        AutomationProperties.SetName(box, L.T("Look up"));
        Button lookUp = Button(L.T("Look Up"), () => { }, isDefault: true);   // wired after the fields exist
        StackPanel row = Row(8);
        row.Children.Add(Label(L.T("Look up:")));
        row.Children.Add(box);
        row.Children.Add(lookUp);
        column.Children.Add(row);
        TextBlock languageLine = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Opacity = 0.8 };
        column.Children.Add(languageLine);
        ListBox list = new() { Height = 260, Width = 520 };
        AutomationProperties.SetName(list, L.T("Meanings and synonyms"));
        column.Children.Add(list);
        TextBlock problem = Problem();
        column.Children.Add(problem);

        var items = new List<(string Shown, string Replacement)>();   // a line may be just a meaning (no replacement)
        var history = new Stack<string>();
        Thesaurus? th = Thesaurus.For(language);

        languageLine.Text = th is null ? L.T("No thesaurus for {0}. Review ▸ Dictionaries and Languages… adds one; the shipped ones serve English, German, French and Spanish.", language)
                                       : L.T("Thesaurus for {0}: {1}", language, Path.GetFileName(th.DataPath));

        void Fetch(string word)
        {
            items.Clear();
            problem.Text = "";
            if (th is null || string.IsNullOrWhiteSpace(word)) { list.ItemsSource = null; return; }
            IReadOnlyList<Thesaurus.Meaning> meanings = th.Lookup(word.Trim());
            if (meanings.Count == 0) { problem.Text = L.T("“{0}” is not in the thesaurus.", word.Trim()); list.ItemsSource = null; return; }
            foreach (Thesaurus.Meaning meaning in meanings)
            {
                // A meaning's heading line has a null replacement. Selecting it makes Replace use
                // the box text instead, and makes Look Up Synonym report a problem.
                items.Add((((meaning.PartOfSpeech.Length > 0 ? meaning.PartOfSpeech + "  " : "")
                           + string.Join(", ", meaning.Synonyms.Take(6)) + (meaning.Synonyms.Count > 6 ? ", …" : "")), null!));
                foreach (string synonym in meaning.Synonyms) items.Add(("      " + synonym, synonym));
            }
            // The list shows the items in the same order, so SelectedIndex also indexes items.
            list.ItemsSource = items.Select(i => i.Shown).ToList();
        }

        string? Selected()
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= items.Count) return null;
            return items[list.SelectedIndex].Replacement;
        }

        // Look up lists the word given, trimmed, and remembers the word that was in the box so that
        // Back can return to it.
        void LookUp(string w)
        {
            if (string.IsNullOrWhiteSpace(w)) return;
            // The word is pushed only when the box holds a different word, so looking up the same
            // word twice does not stack it.
            if (!string.IsNullOrWhiteSpace(box.Text) && box.Text.Trim() != w.Trim()) history.Push(box.Text.Trim());
            box.Text = w.Trim();
            Fetch(w);
        }

        // This is assigned before the dialog shows. The closures read the variable, so Close and
        // Replace reach the window.
        Avalonia.Controls.Window w = null!;
        lookUp.Click += (_, _) => LookUp(box.Text ?? "");
        list.DoubleTapped += (_, _) => { string? s = Selected(); if (s is not null) LookUp(StripMeaning(s)); };

        // No selection in the list: the text in the box is the replacement.
        void Replace()
        {
            string? picked = Selected();
            string replacement = picked is not null ? StripMeaning(picked) : (box.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(replacement) || paragraph is null) { problem.Text = L.T("Choose a synonym in the list first."); return; }

            // Case: keep the casing of the word the cursor is on.
            if (original.Length > 1 && char.IsUpper(original[0]) && original.Skip(1).All(c => !char.IsLetter(c) || char.IsLower(c)) && replacement.Length > 0 && char.IsLower(replacement[0]))
                replacement = char.ToUpperInvariant(replacement[0]) + replacement[1..];

            // The original range is selected again so the inserted text goes where the looked-up
            // word was.
            ed.SetSelection(a, b);
            ed.InsertText(replacement);
            status(L.T("“{0}” replaced with “{1}”.", original, replacement));
            w.Close();
            view.Relayout();
            view.InvalidateVisual();
            view.Focus();
        }

        void SeeSynonyms()   // fetch the synonyms of what is selected in the list
        {
            string? s = Selected();
            if (s is not null) { LookUp(StripMeaning(s)); return; }
            problem.Text = L.T("Choose a synonym in the list first.");
        }

        void Back()
        {
            if (history.Count == 0) return;
            string previous = history.Pop();
            box.Text = previous;
            // Back never pushes, so repeated Back walks further back until the stack is empty.
            Fetch(previous);
        }

        column.Children.Add(Buttons(
            Button(L.T("Replace"), Replace),
            Button(L.T("Look Up Synonym"), SeeSynonyms),
            Button(L.T("Back"), Back),
            Button(L.T("Close"), () => w.Close())));

        Fetch(original);
        w = Dialog(L.T("Thesaurus"), 580, column);
        await w.ShowDialog(owner);
    }

    /// <summary>The language of the character at this offset – the formatting run knows it – or null when the
    /// paragraph leaves it to the document.</summary>
    private static string? LanguageAt(Paragraph? p, int offset)
    {
        if (p is null) return null;
        try
        {
            // Any failure gives null, so the document language is used instead.
            string language = p.FormatAt(Math.Max(0, Math.Min(offset, p.Text.Length))).Language;
            return string.IsNullOrWhiteSpace(language) ? null : language;
        }
        catch { return null; }
    }

    internal static string StripMeaning(string s)
    {
        // It cuts at the first " (". At position 0 the string is kept whole.
        int i = s.IndexOf(" (");
        return i > 0 ? s[..i] : s;
    }
}
