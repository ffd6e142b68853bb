/*
 * Shows a modal dialog that edits a document's descriptive fields and, when a document is passed,
 * its layout-compatibility mode. The text boxes start with the DocumentInfo values; on OK, Apply
 * compares each trimmed box with the stored value through Put, which writes a difference and
 * raises the shared changed flag. The Convert button only records a request, and Apply carries it
 * out, so Convert followed by Cancel leaves the mode alone. Show returns whether anything was
 * written once the window has closed.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorsaLio.L10n;
using TorsaLio.Model;
using System;
using System.Threading.Tasks;

namespace TorsaLio.UI;

public static class PropertiesDialog
{
    /// <summary>Shows the document's properties; <paramref name="doc"/> adds the layout-compatibility line, which belongs to
    /// the whole document rather than to one section.</summary>
    public static async Task<bool> Show(Window owner, DocumentInfo info, Document? doc = null)
    {
        // The fields are filled in, a changed one is set, and only then is the dialog closed, so a cancel writes nothing.
        bool changed = false;
        // Set only by the Convert button and read only in Apply, so the document's mode is
        // untouched until OK.
        bool convert = false;
        var panel = Ui.Column();

        if (doc != null)
        {
            int mode = doc.CompatibilityMode;

            // Mode 15 or above is treated as current; a lower mode, such as 14, is named in the
            // text and offered the Convert button.
            TextBlock modeText = new()
            {
                Text = mode >= 15
                    ? L.T("Layout compatibility: Word 2013 and later (mode 15) — the current rules.")
                    : L.T("Layout compatibility: Word 2010 or earlier (mode {0}) — the page is laid out by that Word's rules, as Word itself does for this file.", mode),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 540
            };

            panel.Children.Add(modeText);
            if (mode < 15)
                panel.Children.Add(Ui.Button(L.T("Convert to the current layout (Word 2013 and later)"),
                    () => { convert = true; modeText.Text = L.T("Layout compatibility: Word 2013 and later (mode 15) — converted when you press OK; the page is then laid out by the current rules."); },
                    false));
        }

        panel.Children.Add(new TextBlock
        {
            Text = L.T("Word shows these as the document's properties; the EPUB, the PDF and the web page carry them as their metadata, and the spell checker follows the language."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 540, Opacity = 0.8
        });

        var title = Ui.Box(info.Title, 380);
        var author = Ui.Box(info.Author, 380);
        var subject = Ui.Box(info.Subject, 380);
        var publisher = Ui.Box(info.Publisher, 380);
        var language = Ui.Box(info.Language, 120);
        var identifier = Ui.Box(info.Identifier, 380);
        var keywords = Ui.Box(info.Keywords, 380);

        panel.Children.Add(Ui.Labeled(L.T("Title:"), title));
        panel.Children.Add(Ui.Labeled(L.T("Author:"), author));
        panel.Children.Add(Ui.Labeled(L.T("Subject:"), subject));
        panel.Children.Add(Ui.Labeled(L.T("Keywords (separated by commas):"), keywords));
        panel.Children.Add(Ui.Labeled(L.T("Publisher:"), publisher));
        panel.Children.Add(Ui.Labeled(L.T("Language (a tag such as en-US or de-DE):"), language));
        panel.Children.Add(Ui.Labeled(L.T("Identifier (ISBN or URN):"), identifier));

        Window? w = null;

        // A changed field is set; an untouched one is left alone, so the dialog writes nothing nobody changed.
        void Apply()
        {
            Put(info.Title, Trim(title), v => info.Title = v);
            Put(info.Author, Trim(author), v => info.Author = v);
            Put(info.Subject, Trim(subject), v => info.Subject = v);
            Put(info.Publisher, Trim(publisher), v => info.Publisher = v);
            Put(info.Identifier, Trim(identifier), v => info.Identifier = v);
            Put(info.Keywords, Trim(keywords), v => info.Keywords = v);
            // An emptied language box is skipped, so the stored language is kept rather than
            // cleared, while every other field can be set to empty.
            if (Trim(language).Length > 0) Put(info.Language, Trim(language), v => info.Language = v);

            if (convert && doc != null)
            {
                doc.CompatibilityMode = 15;
                doc.TouchFormat();
                // A conversion counts as a change on its own, so Show returns true even when no
                // field was edited.
                changed = true;
            }

            w!.Close();
        }

        // Equality is an exact string comparison against the stored value; a title stored as "
        // Draft" arrives trimmed as "Draft" and so is rewritten.
        void Put(string was, string now, Action<string> set) { if (now != was) { set(now); changed = true; } }

        panel.Children.Add(Ui.Buttons(Ui.Button(L.T("OK"), Apply, true), Ui.Button(L.T("Cancel"), () => w!.Close(), false)));
        w = Ui.Dialog(L.T("Document Properties"), 580, panel);
        // Execution resumes only after the window closes, so changed reflects Apply when OK was
        // pressed and stays false after Cancel.
        await w.ShowDialog(owner);
        return changed;
    }

    /// <summary>
    /// A null Text counts as empty, and surrounding whitespace is dropped before any comparison.
    /// </summary>
    internal static string Trim(TextBox b) => (b.Text ?? "").Trim();
}
