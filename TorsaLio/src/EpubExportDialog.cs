using TorsaLio.Io;
using TorsaLio.Publishing;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorsaLio.UI;

/// <summary>
/// What the single-document EPUB export asks before writing: which store the file is for, and which
/// pictures to carry. The two are asked together on purpose — the store's own rule fixes the picture
/// dealing, so the question is "for Kobo", not two unrelated options.
/// </summary>
public static class EpubExportDialog
{
    /// <summary>
    /// The dialog's answer: the picture dealing chosen and the store the file is written for.
    /// </summary>
    public sealed record Choice(PicturePolicy Pictures, EbookStore Store);

    /// <summary>
    /// Ask for the store and the pictures, and return the answer, or null if the author cancels. If
    /// the document is already flagged for an ebook service, <paramref name="store"/> with
    /// <paramref name="storeFixed"/> presets the list there and closes it — the flag is that
    /// document's own question already answered once.
    /// </summary>
    public static async Task<Choice?> Show(Window owner, PicturePolicy picturesDefault,
        EbookStore store = EbookStore.Any, bool storeFixed = false)
    {
        // Stays null unless Export is pressed, so closing the window any other way returns null,
        // the same as Cancel.
        Choice? chosen = null;

        var panel = Ui.Column(8);
        panel.Children.Add(new TextBlock
        {
            Text = L10n.L.T("Export as EPUB 3. Each store reads an EPUB a little differently; choose one and the file is written its way, and the export notes say what that was."),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
        });

        var stores = EbookStoreRules.All;
        // A store missing from EbookStoreRules.All gives IndexOf -1, so the list falls back to its
        // first entry rather than showing no selection.
        var storeBox = new ComboBox
        {
            Width = 300,
            ItemsSource = stores.Select(EbookStoreRules.DisplayName).ToList(),
            SelectedIndex = Math.Max(0, Array.IndexOf(stores, store)),
            IsEnabled = !storeFixed,
        };
        panel.Children.Add(Ui.Labeled(L10n.L.T("For:"), storeBox));

        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 440, Opacity = 0.8 };
        panel.Children.Add(hint);

        var picturesHost = new StackPanel();
        panel.Children.Add(picturesHost);

        // Only a placeholder: RebuildForStore replaces it before the window opens, and again on
        // every store change.
        Func<PicturePolicy> picturesChosen = () => PicturePolicy.Screen;

        void RebuildForStore()
        {
            // SelectedIndex can be -1 when nothing is selected; reading entry 0 then keeps the
            // hint and rules in step with the list's fallback.
            var chosenStore = stores[Math.Max(0, storeBox.SelectedIndex)];
            var rules = EbookStoreRules.For(chosenStore);

            hint.Text = chosenStore switch
            {
                EbookStore.Kindle =>
                    L10n.L.T("Amazon Kindle: the cover image alone, no cover page (Amazon shows the cover itself); a landmarks list for the Kindle menu; pictures at 300 ppi, Amazon's own floor."),
                EbookStore.Kobo =>
                    L10n.L.T("Kobo: a cover page in its own file; no picture over 3,800,000 pixels; the ISBN expected as the identifier (File ▸ Properties) or in the file name; a plain file name."),
                EbookStore.GooglePlay =>
                    L10n.L.T("Google Play Books: a cover page; pictures at 300 ppi. The cover is also uploaded separately on the site."),
                EbookStore.Nook =>
                    L10n.L.T("Barnes & Noble (Nook): a cover page; a cover of at least 1400 pixels on each side; the file under 20 MB; a publisher named under File ▸ Properties."),
                EbookStore.AppleBooks =>
                    L10n.L.T("Apple Books: a cover page; no picture over 4,000,000 pixels, the cover included; a cover of at least 1400 pixels on its shortest side."),
                _ =>
                    L10n.L.T("Any store: a cover page first in the reading order; pictures at 150 ppi unless you say otherwise. The cover is never downsampled."),
            };

            // The picture dealing is rebuilt for this store's rule, offering the author's own
            // remembered choice only while the store leaves pictures to the document (Generic) —
            // any other store starts from its own rule's default.
            picturesHost.Children.Clear();
            var preferred = picturesDefault is not null && chosenStore == EbookStore.Any
                ? picturesDefault
                : rules.DefaultPictures;
            // Each rebuild makes a fresh view and getter. Swapping picturesChosen here means
            // Export reads the view now on screen, never one from an earlier store.
            var (view, getter) = PicturesChoiceUi.Build(preferred, "torsalio-epubpictures");
            picturesHost.Children.Add(view);
            picturesChosen = getter;
        }

        // Runs once by hand because the preset index is set before the handler is attached, so no
        // SelectionChanged fires for it and the hint and pictures would stay empty.
        RebuildForStore();
        storeBox.SelectionChanged += (_, _) => RebuildForStore();

        // Declared first so the button lambdas can close it; it is assigned at Ui.Dialog before
        // any click can reach them.
        Window? w = null;
        panel.Children.Add(Ui.Buttons(
            Ui.Button(L10n.L.T("Export…"), () =>
            {
                // The store is read again from the list at click time, with the same -1 fallback
                // as RebuildForStore.
                chosen = new Choice(picturesChosen(), stores[Math.Max(0, storeBox.SelectedIndex)]);
                w!.Close();
            }, isDefault: true),
            Ui.Button(L10n.L.T("Cancel"), () => w!.Close())));
        w = Ui.Dialog(L10n.L.T("Export EPUB 3"), 500, panel, double.PositiveInfinity);

        await w.ShowDialog(owner);
        return chosen;
    }
}
