using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using TorsaLio.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorsaLio.UI;

internal static partial class FitAudit
{
    /// <summary>
    /// The right-click menu of the caret's word, opened by the mouse and
    /// then by the keyboard. Shift+F10 and the menu key open it. F10 alone
    /// leaves it shut.
    /// </summary>
    internal static async Task<(bool opened, string detail)> Keyboard(
        DocumentView view, MainWindow w)
    {
        view.Editor.SetCaret(new DocPosition(1, 3));
        w.UpdateLayout(); await Task.Delay(60);
        var at = view.CaretRect();
        if (at == null) return (false, "right-click: the caret has no place on the page");
        // The point is 3 px into the caret and at its vertical middle, so the click lands on the
        // word. It is then moved into window coordinates, with (400, 400) used if that fails.
        Avalonia.Point p = view.TranslatePoint(
            new Avalonia.Point(at.Value.X + 3, at.Value.Y + at.Value.Height / 2), w)
            ?? new Avalonia.Point(400, 400);
        // Counting opens rather than reading IsOpen tells an open on the press from one on the
        // release, and catches a second open.
        int before = w.ContextOpens;
        w.MouseDown(p, MouseButton.Right);
        await Task.Delay(80);
        bool openedOnPress = w.ContextOpens > before;
        w.MouseUp(p, MouseButton.Right);
        await Task.Delay(150);
        int openedOnRelease = w.ContextOpens - before;
        bool openAfterRelease = w.OpenContext?.IsOpen == true;
        // A menu that opens and then shuts again within half a second fails the check.
        await Task.Delay(450);
        bool openAfter = w.OpenContext?.IsOpen == true;
        bool mini = w.FindControl<Border>("MiniBar") is { IsVisible: true };
        int items = w.OpenContext?.Items.Count ?? 0;
        // The menu is shut here so the keyboard checks below start with nothing open.
        w.OpenContext?.Close(); await Task.Delay(60);
        bool menuKeyFront = await Chord(Key.F10, PhysicalKey.F10, RawInputModifiers.Shift);
        // Shift is let go before F10 is released.
        bool menuKeyLift = await Chord(Key.F10, PhysicalKey.F10,
            RawInputModifiers.Shift, RawInputModifiers.None);
        // Shift and Alt held together is how X11 sends this chord.
        bool menuKeyPress = await Chord(Key.F10, PhysicalKey.F10,
            RawInputModifiers.Shift | RawInputModifiers.Alt, RawInputModifiers.None);
        bool menuKeyNoMod = await Chord(Key.Apps, PhysicalKey.ContextMenu, RawInputModifiers.None);
        int openedBefore = w.ContextOpens;
        w.KeyPress(Key.F10, RawInputModifiers.None, PhysicalKey.F10, null);
        await Task.Delay(30);
        w.KeyRelease(Key.F10, RawInputModifiers.None, PhysicalKey.F10, null);
        await Task.Delay(120);
        // F10 without Shift is not the menu key.
        bool noBareModifier = w.ContextOpens == openedBefore;
        // Escape undoes whatever bare F10 did, so the page has the keyboard again.
        w.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        w.KeyRelease(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await Task.Delay(40);
        // The release must open the menu exactly once and the press never, and the menu must have
        // more than five items.
        bool ok = !openedOnPress && openedOnRelease == 1 && openAfterRelease && openAfter && mini && items > 5
            && menuKeyFront && menuKeyLift && menuKeyPress
            && menuKeyNoMod && noBareModifier;
        return (ok, $"right-click on a word: opened on the press: {(openedOnPress ? "YES" : "no")}; "
            + $"opened {openedOnRelease} time(s) by the release; open after it: {(openAfterRelease ? "yes" : "NO")}; "
            + $"still open half a second later: {(openAfter ? "yes" : "NO")}; {items} items; mini toolbar beside it: {(mini ? "yes" : "NO")}; "
            + $"Shift+F10 opens it at the caret: {(menuKeyFront ? "yes" : "NO")}, with Shift let go first: {(menuKeyLift ? "yes" : "NO")}, "
            + $"as X11 sends it: {(menuKeyPress ? "yes" : "NO")}; the menu key: {(menuKeyNoMod ? "yes" : "NO")}; "
            + $"F10 alone leaves it shut: {(noBareModifier ? "yes" : "NO")}");

        // A key pressed with one set of modifiers and let go with another (the same unless
        // given) opens the menu exactly once, at the caret; the menu is shut again afterwards.
        async Task<bool> Chord(Key key, PhysicalKey physical, RawInputModifiers down, RawInputModifiers? up = null)
        {
            view.Focus();
            await Task.Delay(30);
            int was = w.ContextOpens;
            w.KeyPress(key, down, physical, null);
            await Task.Delay(30);
            w.KeyRelease(key, up ?? down, physical, null);
            await Task.Delay(150);
            var menu = w.OpenContext;
            bool opened = w.ContextOpens == was + 1 && menu?.IsOpen == true;
            // Opened from the keys, the menu is placed at the caret rather than at the pointer.
            bool atCaret = menu?.Placement == Avalonia.Controls.PlacementMode.Bottom;
            menu?.Close();
            await Task.Delay(60);
            return opened && atCaret;
        }
    }

    /// <summary>
    /// The menus answer a screen reader's Invoke and Expand/Collapse.
    /// Insert, Horizontal Line chosen by Invoke and Invoke, and by Expand
    /// and Invoke, runs the command and gives the keyboard back to the
    /// page. Expand and Collapse runs nothing.
    /// </summary>
    internal static async Task<(bool ok, string detail)> MenuPatterns(
        DocumentView view, MainWindow w)
    {
        var ed = view.Editor;
        var bar = w.FindControl<Menu>("MainMenu")!;
        // Items are found by automation name, as a screen reader sees them, not by header.
        var top = bar.Items.OfType<MenuItem>().FirstOrDefault(m => AutomationPeerOf(m).GetName() == "Insert");
        var hr = top?.Items.OfType<MenuItem>().FirstOrDefault(m => AutomationPeerOf(m).GetName() == "Horizontal Line");
        if (top == null || hr == null) return (false, "no Insert menu, or no Horizontal Line in it");

        int at = -1;
        // The check stops unless some paragraph has at least 12 characters and no TocField.
        for (int i = 0; i < ed.Paragraphs.Count && at < 0; i++)
            if (ed.Paragraphs[i].Text.Length >= 12 && ed.Paragraphs[i].TocField == null) at = i;
        if (at < 0) return (false, "no paragraph of text to type in");
        var fails = new List<string>();

        // A letter that fails to arrive before any menu is touched would otherwise be blamed on
        // the menus.
        await BackToPage();
        if (!await LetterArrives())
            return (false, "a typed letter does not reach the page even before a menu is opened");

        int before = ed.Paragraphs.Count;
        InvokerOf(top).Invoke();
        await Task.Delay(120);
        if (!top.IsSubMenuOpen) fails.Add("Invoke did not open the Insert menu");
        InvokerOf(hr).Invoke();
        await Task.Delay(150);
        // True means the command should have run. Expand and Collapse passes false.
        await Landed("after Invoke and Invoke", before, true);
        await BackToPage();

        before = ed.Paragraphs.Count;
        AutomationPeerOf(top).GetProvider<IExpandCollapseProvider>().Expand();
        await Task.Delay(120);
        if (!top.IsSubMenuOpen) fails.Add("Expand did not open the Insert menu");
        InvokerOf(hr).Invoke();
        await Task.Delay(150);
        await Landed("after Expand and Invoke", before, true);
        await BackToPage();

        before = ed.Paragraphs.Count;
        AutomationPeerOf(top).GetProvider<IExpandCollapseProvider>().Expand();
        await Task.Delay(120);
        AutomationPeerOf(top).GetProvider<IExpandCollapseProvider>().Collapse();
        await Task.Delay(120);
        await Landed("after Expand and Collapse", before, false);
        await BackToPage();

        // The detail lists at most the first six failures.
        return (fails.Count == 0, fails.Count == 0
            ? "Insert, Horizontal Line chosen by Invoke and Invoke, and by Expand "
              + "and Invoke: the command ran, the menu closed, the keyboard was the "
              + "page's and a typed letter arrived; after Expand and Collapse too"
            : string.Join("; ", fails.Take(6)));

        // Shuts any menu left open and gives the keyboard to the page.
        async Task BackToPage()
        {
            foreach (var m in bar.Items.OfType<MenuItem>()) if (m.IsSubMenuOpen) m.Close();
            bar.Close();
            view.Focus();
            await Task.Delay(60);
        }

        // Types one letter at the end of the paragraph of text through the window, and takes it
        // out again when it arrived.
        async Task<bool> LetterArrives()
        {
            ed.SetCaret(new DocPosition(at, ed.Paragraphs[at].Length));
            var was = ed.Paragraphs[at].Text;
            w.KeyTextInput("x");
            await Task.Delay(80);
            bool arrived = ed.Paragraphs[at].Text == was + "x";
            if (arrived) { try { ed.Undo(); } catch { } }
            return arrived;
        }

        // After a menu was worked: whether the command ran (or did not, as wanted), the menu
        // closed, the keyboard is the page's and a typed letter arrives. A command that ran is undone.
        async Task Landed(string how, int paragraphsBefore, bool shouldRun)
        {
            bool ran = ed.Paragraphs.Count > paragraphsBefore;
            if (ran != shouldRun) fails.Add(how + (shouldRun ? ": the command did not run" : ": a command ran"));
            if (top.IsSubMenuOpen) fails.Add(how + ": the menu stayed open");
            var focused = TopLevel.GetTopLevel(w)?.FocusManager?.GetFocusedElement();
            if (focused != view) fails.Add(how + ": the keyboard went to " + (focused?.GetType().Name ?? "nothing"));
            if (!await LetterArrives()) fails.Add(how + ": a typed letter did not arrive");
            if (ran) { try { ed.Undo(); } catch { } }
        }
    }
}
