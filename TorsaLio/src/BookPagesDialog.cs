/*
 * Builds a scrolling form of check boxes, text boxes and two drop-downs for the pages placed
 * before and after the book's body, each seeded from the options read off the open document. The
 * local helpers Field and Section append to one column as they are called, so the order of the
 * calls is the order on screen. Nothing touches the document until Insert. Insert copies every
 * control back into the same options object and hands it to BookPages.Apply inside one
 * document-wide edit. It then relays out the view, marks the editor dirty and stores the returned
 * summary before closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Publishing;
namespace TorsaLio.UI;

/// <summary>Front and back matter: the pages every book has. The fields start from the book's
/// own settings; Insert applies them to the whole document.</summary>
public sealed class BookPagesDialog : Window
{
    /// <summary>
    /// Holds the summary returned by the last Insert, so the caller can still read it after the
    /// window has closed.
    /// </summary>
    private string _message;
    public string Message
    {
        get => _message;
        // Also mirrors the text into the note once that block exists, and shows null as empty
        // text; before the constructor creates _note, only the field is set.
        private set { _message = value; if (_note is not null) _note.Text = value ?? ""; }
    }

    /// <summary>
    /// Bold line at the foot of the form that displays Message.
    /// </summary>
    private TextBlock _note;
    public BookPagesDialog(DocumentView view)
    {
        Ui.NameOnShow(this);
        Title = L.T("Front and Back Matter");
        ScreenFit.Prefer(this, 700, 720);
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var doc = view.Editor.Document;
        // This one options object seeds every control and is overwritten in place by Insert, so a
        // field left untouched writes back its starting value.
        var o = BookPagesOptions.FromDocument(doc);
        var col = Ui.Column();
        col.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 640,
            Text = L.T("The pages every book has, in the form of Fairmont Hill Publishing's own books, measured on them: every line is a field, so the book carries your names. The front pages go before everything, the back pages after; one undo step takes them out again. A page you leave empty is not made.") });

        // — Front pages.
        Section(L.T("Title page"));
        var halfTitle = Ui.Check(L.T("A half title (the title alone) before the title page"), o.HalfTitle);
        col.Children.Add(halfTitle);
        var titlePage = Ui.Check(L.T("Title page"), o.TitlePage);
        col.Children.Add(titlePage);
        var title = Field(L.T("Title:"), o.Title);
        var subtitle = Field(L.T("Subtitle:"), o.Subtitle);
        var author = Field(L.T("Author:"), o.Author);
        var titleLine = Field(L.T("Line under the author:"), o.TitlePageLine);

        // — Copyright page.
        Section(L.T("Copyright page"));
        var copyrightPage = Ui.Check(L.T("Copyright page"), o.CopyrightPage);
        col.Children.Add(copyrightPage);
        // The year is shown in the invariant culture, the same culture Insert uses to parse it
        // back.
        var year = Field(L.T("Year:"), o.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var holder = Field(L.T("Copyright holder (empty: the author):"), o.Holder);
        var edition = Field(L.T("Edition:"), o.Edition);
        var publisher = Field(L.T("Publisher:"), o.Publisher);
        var place = Field(L.T("Place of publication:"), o.Place);
        var website = Field(L.T("Website:"), o.Website);
        var isbnP = Field(L.T("ISBN, paperback:"), o.IsbnPaperback);
        var isbnH = Field(L.T("ISBN, hardcover:"), o.IsbnHardcover);
        var isbnE = Field(L.T("ISBN, ebook:"), o.IsbnEbook);
        var isbnL = Field(L.T("ISBN, large print:"), o.IsbnLargePrint);
        var lccn = Field(L.T("Library of Congress Control Number:"), o.Lccn);
        var aiClause = Ui.Check(L.T("The AI-training clause: no use to train or develop an AI without the copyright holder's permission"), o.AiTrainingClause);
        col.Children.Add(aiClause);
        // The entries are listed in the order of the AiNoteKind values, because SelectedIndex is
        // set from that enum and cast back to it in Insert.
        var aiNote = new ComboBox { ItemsSource = new[] { L.T("No AI note"), L.T("Written in collaboration with an AI assistant (the press's note)") },
            SelectedIndex = (int)o.AiNote, Width = 440 };
        col.Children.Add(Ui.Labeled(L.T("AI note:"), aiNote));
        // Three settings share one box, joined with "; " and split on ';' again in Insert; for
        // example, "A; B; C" gives assistant A, maker B and legal name C.
        var aiNames = Field(L.T("The assistant; its maker; the maker's legal name:"), o.AiAssistant + "; " + o.AiMaker + "; " + o.AiMakerLegal);
        // Four entries in the order of the DisclaimerKind values, cast to and from SelectedIndex
        // the same way as the AI note.
        var disclaimer = new ComboBox { ItemsSource = new[] { L.T("No disclaimer"), L.T("General information, provided as is (the trade book's)"), L.T("Not legal or financial advice (the pocket book's)"), L.T("A work of fiction") },
            SelectedIndex = (int)o.Disclaimer, Width = 440 };
        col.Children.Add(Ui.Labeled(L.T("Disclaimer:"), disclaimer));
        var printedIn = Field(L.T("Printed in:"), o.PrintedIn);
        var printersKey = Ui.Check(L.T("The printer's key (10 9 8 … 1)"), o.PrintersKey);
        col.Children.Add(printersKey);
        var publisherNote = Field(L.T("Publisher's note:"), o.PublisherNote, multi: true);
        var credits = Field(L.T("Credits (cover design, photographs):"), o.Credits, multi: true);
        var colophon = Ui.Check(L.T("The colophon: the typefaces the book is set in, read from its styles"), o.Colophon);
        col.Children.Add(colophon);

        // — Dedication, epigraph, acknowledgments.
        Section(L.T("Dedication, epigraph, acknowledgments"));
        var dedHeading = Field(L.T("Dedication heading:"), o.DedicationHeading);
        var dedication = Field(L.T("Dedication (a paragraph a line; the lines before a blank line in italic):"), o.Dedication, multi: true);
        var dedSig = Field(L.T("Signature:"), o.DedicationSignature);
        var dedDate = Field(L.T("Date:"), o.DedicationDate);
        var epi1 = Field(L.T("Epigraph:"), o.Epigraph1, multi: true);
        var epi1By = Field(L.T("Attributed to:"), o.Epigraph1By);
        var epi2 = Field(L.T("Second epigraph:"), o.Epigraph2, multi: true);
        var epi2By = Field(L.T("Its attribution:"), o.Epigraph2By);
        var ack = Field(L.T("Acknowledgments:"), o.Acknowledgments, multi: true);

        // — Back pages.
        Section(L.T("Back pages"));
        var aboutAuthor = Field(L.T("About the author:"), o.AboutAuthor, multi: true);
        var aboutPublisher = Field(L.T("About the publisher:"), o.AboutPublisher, multi: true);
        var alsoBy = Field(L.T("Also by (a title a line):"), o.AlsoBy, multi: true);
        var closingHeading = Field(L.T("Closing page heading:"), o.ClosingHeading);
        var closing = Field(L.T("Closing page:"), o.Closing, multi: true);

        // Created after every field so it sits below them and just above the buttons.
        _note = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 640, FontWeight = FontWeight.SemiBold };
        col.Children.Add(_note);
        col.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Insert"), () =>
            {
                // A check box counts as on only when IsChecked is true; an unset (null) state
                // reads as off.
                o.HalfTitle = halfTitle.IsChecked == true;
                o.TitlePage = titlePage.IsChecked == true;
                o.CopyrightPage = copyrightPage.IsChecked == true;
                // A null Text becomes "", so every text option is a non-null string after Insert.
                o.Title = title.Text ?? ""; o.Subtitle = subtitle.Text ?? ""; o.Author = author.Text ?? "";
                o.TitlePageLine = titleLine.Text ?? ""; o.Edition = edition.Text ?? "";
                // A year that does not parse as an integer, such as an empty box, leaves the
                // previous year in place instead of failing.
                if (int.TryParse(year.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var y)) o.Year = y;
                o.Holder = holder.Text ?? ""; o.Publisher = publisher.Text ?? ""; o.Place = place.Text ?? "";
                o.Website = website.Text ?? "";
                o.IsbnPaperback = isbnP.Text ?? ""; o.IsbnHardcover = isbnH.Text ?? "";
                o.IsbnEbook = isbnE.Text ?? ""; o.IsbnLargePrint = isbnL.Text ?? "";
                o.Lccn = lccn.Text ?? "";
                o.AiTrainingClause = aiClause.IsChecked == true;
                // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into 0,
                // the first entry.
                o.AiNote = (AiNoteKind)Math.Max(0, aiNote.SelectedIndex);
                // The split has no limit. "Bot; Maker" sets assistant and maker and keeps the old
                // legal name, and a fourth piece is ignored. An empty first piece keeps the
                // earlier assistant, while an empty second or third piece clears the maker or
                // legal name.
                var names = (aiNames.Text ?? "").Split(';');
                if (names.Length > 0 && names[0].Trim().Length > 0) o.AiAssistant = names[0].Trim();
                if (names.Length > 1) o.AiMaker = names[1].Trim();
                if (names.Length > 2) o.AiMakerLegal = names[2].Trim();
                o.Disclaimer = (DisclaimerKind)Math.Max(0, disclaimer.SelectedIndex);
                o.PrintedIn = printedIn.Text ?? ""; o.PrintersKey = printersKey.IsChecked == true;
                o.PublisherNote = publisherNote.Text ?? ""; o.Credits = credits.Text ?? "";
                o.Colophon = colophon.IsChecked == true;
                o.DedicationHeading = dedHeading.Text ?? ""; o.Dedication = dedication.Text ?? "";
                o.DedicationSignature = dedSig.Text ?? ""; o.DedicationDate = dedDate.Text ?? "";
                o.Epigraph1 = epi1.Text ?? ""; o.Epigraph1By = epi1By.Text ?? "";
                o.Epigraph2 = epi2.Text ?? ""; o.Epigraph2By = epi2By.Text ?? "";
                o.Acknowledgments = ack.Text ?? "";
                o.AboutAuthor = aboutAuthor.Text ?? ""; o.AboutPublisher = aboutPublisher.Text ?? "";
                o.AlsoBy = alsoBy.Text ?? ""; o.ClosingHeading = closingHeading.Text ?? ""; o.Closing = closing.Text ?? "";
                string summary = "";
                // The lambda stores BookPages.Apply's result in the captured summary, which is
                // read only after ApplyDocumentWide returns.
                view.Editor.ApplyDocumentWide(d => summary = BookPages.Apply(d, o));
                // Relayout so the view shows the new pages, and mark the document as changed since
                // it was last saved.
                view.Relayout();
                view.Editor.IsDirty = true;
                // Set before Close so the summary is available to whoever opened the dialog.
                Message = summary;
                Close();
            }, true),
            Ui.Button(L.T("Cancel"), Close)));

        Content = Ui.Scrolling(col);

        // Creates a labelled text box, appends it to col at once and returns it so Insert can read
        // it. Multi-line boxes accept Return, wrap and are 72 high; single-line boxes do not wrap.
        TextBox Field(string label, string value, bool multi = false)
        {
            var t = new TextBox { Text = value, Width = 440, AcceptsReturn = multi,
                TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap };
            if (multi) t.Height = 72;
            col.Children.Add(Ui.Labeled(label, t));
            return t;
        }
        // Group heading in bold, with a top margin of 10 to set it apart from the group before it.
        void Section(string t) => col.Children.Add(new TextBlock { Text = t, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
    }
}
