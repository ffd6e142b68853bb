/*
 * Lists each picture PictureList.Collect finds in the document, one row per picture. Each row has
 * a thumbnail, size and location text, a description box and a decorative check box. The header
 * counts pictures that are neither decorative nor described. Edits stay in the controls until
 * Apply. Apply passes one (image, text, decorative) tuple per row, in entry order, to
 * SetPictureDescriptions, relays out the view and reports the changed count through Message before
 * closing.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TorsaLio.L10n;
using TorsaLio.Model;
using TorsaLio.Publishing;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
namespace TorsaLio.UI;

/// <summary>The book's pictures, in reading order, each with a place to type the description a
/// screen reader will say for it, or to mark it decorative.</summary>
public sealed class PictureListDialog : Window
{
    private string _message;
    /// <summary>
    /// Setting Message also mirrors it into the note once that exists, with null shown as empty
    /// text.
    /// </summary>
    public string Message { get => _message; private set { _message = value; if (_note is not null) _note.Text = value ?? ""; } }
    private TextBlock _note;
    public PictureListDialog(DocumentView view)
    {
        Ui.NameOnShow(this);
        Title = L.T("Picture Descriptions");
        ScreenFit.Prefer(this, 760, 640);
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var entries = PictureList.Collect(view.Editor.Document);
        var col = Ui.Column();
        // Counts the pictures that still need a description: not decorative, and the description
        // is null, empty or only whitespace.
        int undescribed = entries.Count(e => !e.Decorative && string.IsNullOrWhiteSpace(e.Description));
        col.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 700,
            Text = entries.Count == 0
                ? L.T("This document has no pictures.")
                : L.Tn(entries.Count, "{0} picture, {1} without a description. A description is what a screen reader says for the picture; a decorative one needs none.",
                    "{0} pictures, {1} without a description. A description is what a screen reader says for the picture; a decorative one needs none.", undescribed),
        });
        // Keeps each entry together with its own controls, so Apply reads them back in the same
        // order as the entries.
        var boxes = new List<(PictureEntry entry, TextBox text, CheckBox dec)>();
        foreach (var e in entries)
        {
            // A fixed 84-wide column holds the 72-wide preview; the remaining width goes to the
            // text and controls.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("84,*"), Margin = new Thickness(0, 8, 0, 0) };
            Avalonia.Controls.Control preview;
            // Decoding the bytes into a Bitmap can throw for data Avalonia cannot read; any
            // exception falls back to showing the content type as text.
            try
            {
                using var ms = new MemoryStream(e.Image.Bytes);
                preview = new Image { Source = new Bitmap(ms), Width = 72, Height = 72,
                    Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top };
            }
            catch
            {
                preview = new TextBlock { Text = e.Image.ContentType, Width = 72, TextWrapping = TextWrapping.Wrap };
            }
            Grid.SetColumn(preview, 0);
            row.Children.Add(preview);
            var side = new StackPanel { Spacing = 3 };
            Grid.SetColumn(side, 1);
            // The size appears only when the width is positive. For example, "Picture 3 — 800 ×
            // 600 px, floating — " is followed by the locations joined with "; ".
            var (px, py) = e.Pixels;
            side.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.85,
                Text = L.T("Picture {0}", e.Number) + (px > 0 ? $" — {px} × {py} px" : "") + (e.Floating ? L.T(", floating") : "")
                    + " — " + string.Join("; ", e.Where),
            });
            // Starts disabled for a decorative picture, and the handler below keeps the box
            // disabled whenever the check box is ticked.
            var box = new TextBox { Text = e.Description, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                Height = 54, Watermark = L.T("What the picture shows, for someone who cannot see it"),
                IsEnabled = !e.Decorative };
            var dec = Ui.Check(L.T("Decorative (no description needed)"), e.Decorative);
            // Disabling the box keeps its text, so typed words survive toggling the check box back
            // and forth.
            dec.IsCheckedChanged += (_, _) => box.IsEnabled = dec.IsChecked != true;
            side.Children.Add(box);
            side.Children.Add(dec);
            row.Children.Add(side);
            col.Children.Add(row);
            boxes.Add((e, box, dec));
        }
        _note = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 700, FontWeight = FontWeight.SemiBold };
        col.Children.Add(_note);
        col.Children.Add(Ui.Buttons(
            Ui.Button(L.T("Apply"), () =>
            {
                // Each row's text is sent even when the row is marked decorative; the flag travels
                // alongside it in the same tuple.
                var list = boxes.Select(b => (b.entry.Image, b.text.Text ?? "", b.dec.IsChecked == true)).ToList();
                // The count returned here is the number reported in the message.
                int changed = view.Editor.SetPictureDescriptions(list);
                view.Relayout();
                Message = L.Tn(changed, "{0} picture changed.", "{0} pictures changed.");
                Close();
            }, true),
            Ui.Button(L.T("Close"), Close)));
        Content = Ui.Scrolling(col);
    }
}
