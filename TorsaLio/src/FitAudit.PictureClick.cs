using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio.UI;

/// <summary>
/// Checks that what opens over the editor fits where it has to, and that clicks on the page
/// do what they should.
/// </summary>
internal static partial class FitAudit
{
    /// <summary>
    /// Puts a picture of the given size in points at the start of a paragraph, clicks it at the
    /// place the editor gives for it, copies it, and puts the document back, by reloading it or
    /// by undoing. Reports whether the editor took the picture, showed its outline in view,
    /// copied it, and, when reloading, let it go.
    /// </summary>
    public static async Task<(bool ok, string text)> ShowsWhereItClicks(
        MainWindow w, DocumentView view, Editor ed, int para, double wPt, double hPt,
        string what, bool reload)
    {
        ed.SetCaret(new DocPosition(para, 0));
        ed.InsertImage(new ImageData { Bytes = DialogNames.Png(), ContentType = "image/png", WidthPt = wPt, HeightPt = hPt });
        w.UpdateLayout();
        await Task.Delay(80);

        int offset = 0;
        int imageAt = -1;
        // imageAt is the sum of the text lengths of the runs before the first picture run. For
        // example, runs "Ab" and "c" before it give 3.
        foreach (var run in ed.Document.Paragraphs[para].Runs)
        {
            if (run.Kind == RunKind.Image) { imageAt = offset; break; }
            offset += run.Text.Length;
        }
        if (imageAt < 0) return (false, what + ": no picture in the paragraph");

        ed.SetCaret(new DocPosition(para, imageAt));
        w.UpdateLayout();
        view.InvalidateVisual();
        await Task.Delay(40);
        var rect = view.CaretRect();
        if (rect is not { } r) return (false, what + ": no place on the page");
        // The click lands 30 units right of the caret's left edge, halfway down its height. The
        // caret sits just before the picture, so this point is meant to fall on it.
        var at = view.TranslatePoint(new Point(r.X + 30, r.Y + r.Height / 2), w);
        // The caret moves away before the click, so a selected picture comes from the click and
        // not from the caret.
        ed.SetCaret(new DocPosition(0, 0));
        w.UpdateLayout();
        await Task.Delay(40);

        if (at is not { } p) return (false, what + ": no point in the window");
        w.MouseMove(p);
        await Task.Delay(30);
        w.MouseDown(p, MouseButton.Left);
        await Task.Delay(40);
        w.MouseUp(p, MouseButton.Left);
        await Task.Delay(120);
        var outline = view.SelectedPictureRect();
        var taken = ed.SelectedPicture != null;
        // The outline is only counted when it has a place in the view.
        bool outlineShown = outline is { Width: > 4, Height: > 4 } o && o.Bottom > 0 && o.Y < view.Bounds.Height;

        bool didCopy = false;
        string image = "not read";
        if (taken)
        {
            try { didCopy = await w.CopyPictureAsync(cut: false); } catch (Exception e) { image = e.GetType().Name; }
            try
            {
                // The clipboard is read only when Copy reports success. Otherwise image keeps "not
                // read" or an exception's type name.
                var clipboard = didCopy ? TopLevel.GetTopLevel(w)?.Clipboard : null;
                if (clipboard != null) { var pic = await ClipboardImages.ReadAsync(clipboard); image = pic is null ? "nothing" : $"{pic.Width}x{pic.Height} px"; }
            }
            catch (Exception e) { image = e.GetType().Name; }
        }

        // The release check only runs when reloading with a picture taken. Otherwise it counts as
        // passed.
        bool released = !reload || !taken;
        if (reload && taken)
        {
            view.LoadDocument(ed.Document);
            w.UpdateLayout();
            await Task.Delay(60);
            released = view.SelectedPictureRect() == null && view.Editor.SelectedPicture == null;
            // After a reload, the picture is removed through the view's editor at the offset found
            // earlier. Errors are swallowed so a report is still returned.
            view.Editor.SetCaret(new DocPosition(para, imageAt));
            try { view.Editor.DeleteForward(); } catch { }
            w.UpdateLayout();
            await Task.Delay(40);
        }
        else
        {
            try { ed.Undo(); } catch { }
        }

        bool ok = taken && outlineShown && didCopy && released;
        return (ok, $"{what}: the editor knows it {taken}, the outline has a place in view {outlineShown} ({(outline is { } g ? $"{g.X:0},{g.Y:0} {g.Width:0}x{g.Height:0}" : "none")}), Copy took the picture {didCopy} (on the clipboard: {image})" + (reload ? $", let go when a document is loaded {released}" : ""));
    }
}
