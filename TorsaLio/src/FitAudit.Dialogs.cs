using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorsaLio.L10n;

namespace TorsaLio.UI;

/// <summary>
/// Checks whether the dialogs and windows the writer can open fit the screen. Each is
/// built the way the app builds it, laid out, measured against the height it may take,
/// and closed again.
/// </summary>
internal static partial class FitAudit
{
    /// <summary>
    /// Selects the first word of the first qualifying paragraph, drags it a few characters into the
    /// next one, and passes only if the word moved and the selection survived the drop.
    /// </summary>
    public static async System.Threading.Tasks.Task<(bool ok, string detail)> DragPressToolAsync(MainWindow w, DocumentView view)
    {
        var ed = view.Editor;
        int a = -1, b = -1;
        // The loop stops once both are found: a is the first paragraph with at least 12 characters
        // and no TocField, and b is the second.
        for (int i = 0; i < ed.Paragraphs.Count && (a < 0 || b < 0); i++)
            if (ed.Paragraphs[i].Text.Length >= 12 && ed.Paragraphs[i].TocField == null)
                if (a < 0) a = i;
                else b = i;
        if (a < 0 || b < 0) return (false, "no two paragraphs of text to drag between");
        string text = ed.Paragraphs[a].Text, target = ed.Paragraphs[b].Text;
        // The search starts at index 2, so a space at index 2 or no space at all gives a value
        // below 3 and falls back to 5. That stays in range because both paragraphs have at least
        // 12 characters.
        int space = text.IndexOf(' ', 2);
        if (space < 3) space = 5;
        string word = text.Substring(0, space);
        // the press lands inside the selected first word, the drop a few characters into the other paragraph
        var from = FitAudit.PointOn(new TorsaLio.Layout.DocPosition(a, System.Math.Min(2, space - 1)), view);
        // target has at least 12 characters, so this is always offset 6.
        var to = FitAudit.PointOn(new TorsaLio.Layout.DocPosition(b, System.Math.Min(6, target.Length)), view);
        if (from == null || to == null) return (false, "no place on the page for the press or the drop");
        ed.SetSelection(new TorsaLio.Layout.DocPosition(a, 0), new TorsaLio.Layout.DocPosition(a, space));
        w.UpdateLayout();
        view.InvalidateVisual();
        await Task.Delay(60);
        w.MouseDown(from.Value, MouseButton.Left);
        // the real gesture: the button already down, a pause for the press to be recognised,
        // then a train of moves rather than a single jump
        await Task.Delay(40);
        for (int s = 1; s <= 6; s++)
        {
            // The coordinates are doubles, so each step is an exact sixth of the way, and the
            // sixth step lands on the drop point.
            w.MouseMove(new Point(from.Value.X + (to.Value.X - from.Value.X) * s / 6,
                from.Value.Y + (to.Value.Y - from.Value.Y) * s / 6), RawInputModifiers.LeftMouseButton);
            await Task.Delay(20);
        }
        w.MouseUp(to.Value, MouseButton.Left);
        // the writer's release runs on the dispatcher; give it time before reading the document
        await Task.Delay(120);
        var sa = ed.Paragraphs[a].Text;
        var sb = ed.Paragraphs[b].Text;
        // The target must grow by exactly the word's length, so a drop that adds extra characters
        // fails even when the source lost the word and the target contains it.
        bool moved = !sa.StartsWith(word, StringComparison.Ordinal) && sb.Contains(word, StringComparison.Ordinal) && sb.Length == target.Length + word.Length;
        bool selected = !ed.Selection.IsEmpty;
        // put the document back however the drag went: the gesture must not corrupt the shared document
        try { if (moved) ed.Undo(); } catch { }
        return (moved && selected, $"\"{word}\" from paragraph {a} to {b}: moved {moved}, still selected {selected}; source now \"{(sa.Length > 30 ? sa.Substring(0, 30) : sa)}\"");
    }

    /// <summary>
    /// Checks on the Mark Index Entry dialog that its Close button stays where it is when
    /// Mark All answers with its message.
    /// </summary>
    public static async System.Threading.Tasks.Task<(bool ok, string detail)> MarkButtonsStayAsync(Window dlg)
    {
        var buttons = dlg.GetVisualDescendants().OfType<Button>().ToList();
        var mark = buttons.FirstOrDefault(b => b.Content as string == L.T("Mark All"));
        var close = buttons.FirstOrDefault(b => b.Content as string == L.T("Close"));
        var box = dlg.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
        if (mark == null || close == null || box == null) return (false, ", MARK BUTTONS: not found");
        // A missing position reads as -1 before and -2 after, so it can never look like an
        // unchanged position. The check also requires before to be at least 0.
        double before = close.TranslatePoint(new Point(0, 0), dlg)?.Y ?? -1;
        // with nothing typed, Mark All has to answer with its own message
        box.Text = "";
        mark.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await Task.Delay(60);
        dlg.UpdateLayout();
        await Task.Delay(20);
        double after = close.TranslatePoint(new Point(0, 0), dlg)?.Y ?? -2;
        string wanted = L.T("Mark All marks the selected words wherever they appear: select them first.");
        bool answered = dlg.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text == wanted);
        bool ok = before >= 0 && System.Math.Abs(after - before) < 0.5 && answered;
        return (ok, ok ? ", its buttons stay where they are when it answers"
            : $", BUTTONS MOVED {after - before:0.#} when it answered (message {(answered ? "shown" : "NOT shown")})");
    }

    /// <summary>
    /// Opens one case exactly as the command does, measures its window against maxH and the
    /// screen width, and closes it again.
    /// </summary>
    public static async System.Threading.Tasks.Task<(bool ok, string detail)> FitsAsync(MainWindow w, System.Func<object> open, double maxH, string name)
    {
        // Owned windows are counted before opening, so anything past index `before` is new.
        int before = w.OwnedWindows.Count;
        Window? fresh = null;
        Task? pending = null;
        try
        {
            try
            {
                object opened = open();
                if (opened is Window openedWindow)
                {
                    fresh = openedWindow;
                    if (!openedWindow.IsVisible) openedWindow.Show(w);
                }
                else if (opened is System.Threading.Tasks.Task task)
                {
                    // an async case manages its own window: wait for that window to appear
                    pending = task;
                    var deadline = System.DateTime.UtcNow.AddSeconds(8);
                    // Waiting ends when a new window appears, when the task completes, or after 8
                    // s, whichever comes first.
                    while (w.OwnedWindows.Count <= before && !task.IsCompleted
                        && System.DateTime.UtcNow < deadline)
                        await Task.Delay(20);
                    fresh = w.OwnedWindows.Skip(before).LastOrDefault();
                    if (fresh == null)
                        return (false, task.IsCompleted
                            ? "returned without a window" : "no window within 8 s");
                }
                else
                {
                    return (false, "the case returned neither a window nor a task");
                }

                // The pauses and the layout pass let ClientSize and DesiredSize reflect the shown
                // window before they are read.
                await Task.Delay(80);
                fresh.UpdateLayout();
                await Task.Delay(20);

                double h = fresh.ClientSize.Height;
                double w2 = fresh.ClientSize.Width;
                // 0.5 absorbs rounding; 1366 is the width limit checked here.
                bool over = h > maxH + 0.5 || w2 > 1366.5;
                bool fits;
                string verdict;
                var scroller = Ui.ScrollerOf(fresh.Content);
                if (scroller != null)
                {
                    bool vScrolls = scroller.Extent.Height > scroller.Viewport.Height + 0.5;
                    bool pinned = fresh.Content is Control body && body.Classes.Contains("sw-pinned-body");
                    // the action buttons are the last child of the scrolled body unless they are pinned outside it
                    bool buttonsInside = !pinned
                        && scroller.Content is Border border
                        && border.Child is Panel panel
                        && panel.Children.Count > 0
                        && panel.Children[panel.Children.Count - 1].Classes.Contains("sw-dialog-buttons");
                    // Scrolling alone passes. It fails only when the action buttons scroll along
                    // with the body.
                    fits = !(vScrolls && buttonsInside);
                    verdict = (vScrolls ? $"scrolls {scroller.Extent.Height:0} in {scroller.Viewport.Height:0}" : "fits")
                        + (pinned ? ", buttons pinned" : "")
                        + (vScrolls && buttonsInside ? ", BUTTONS SCROLL OUT OF VIEW" : "");
                }
                else if (fresh.Content is Control content)
                {
                    // Without a scroller, content that wants more height than the client area is
                    // clipped.
                    fits = content.DesiredSize.Height <= h + 0.5;
                    verdict = fits ? "fits" : $"CLIPS: wants {content.DesiredSize.Height:0}";
                }
                else
                {
                    fits = true;
                    verdict = "no content";
                }

                var cutNames = new System.Collections.Generic.List<string>();
                var (cut, worst, by) = FitAudit.CutOff(fresh, cutNames);
                var shots = System.Environment.GetEnvironmentVariable("TORSALIO_FITAUDIT_SHOTS");
                if (!string.IsNullOrEmpty(shots))
                    try { System.IO.Directory.CreateDirectory(shots);
                        // Anything that is not a letter or digit becomes '_', so "Mark Index
                        // Entry" is saved as Mark_Index_Entry.png.
                        string tag = new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
                        fresh.CaptureRenderedFrame()?.Save(System.IO.Path.Combine(shots, tag + ".png")); }
                    catch { }
                string cutNote = cut <= 0 ? ""
                    : $", CUT OFF: {cut} controls, worst {worst} by {by:0} [{string.Join("; ", cutNames.Distinct().Take(6))}]";

                (bool ok, string note) extra;
                if (name == "About")
                    extra = FitAudit.AboutOrder(fresh);
                else if (name == "Mark Index Entry")
                    extra = await MarkButtonsStayAsync(fresh);
                else
                    extra = (true, "");

                return (!over && fits && cut == 0 && extra.ok,
                    $"{w2:0} x {h:0} of {maxH:0}, {verdict}{cutNote}{extra.note}");
            }
            catch (System.Exception ex)
            {
                return (false, $"{ex.GetType().Name}: {ex.Message}");
            }
        }
        finally
        {
            // This runs on every path, including early returns and exceptions. The window is
            // closed, then an async case gets up to 5 s to finish, and its timeout or fault is
            // swallowed.
            if (fresh != null)
            {
                try { fresh.Close(); } catch { }
            }
            await Task.Delay(20);
            if (pending != null)
            {
                try { await pending.WaitAsync(System.TimeSpan.FromSeconds(5)); } catch { }
            }
        }
    }
}
