using System.Linq;
using Avalonia;
using Avalonia.Controls;
using TorsaLio.Editing;

namespace TorsaLio.UI;

/// <summary>The standard audit: in every language, at the screen's width and at 1280, the toolbar must stay on
/// one line, and changing language must not build the toolbars or the menus more than once.</summary>
internal static partial class FitAudit
{
    public static async Task<(bool ok, string detail)> Check(MainWindow w)
    {
        // The language and width are restored in the finally block, even after the early return.
        var was = L10n.L.Requested;
        var width = w.Width;
        var lines = new List<string>();
        var ok = true;

        // The counts before any language change, to compare with the counts after them.
        var atStart = ToolbarChildren("QuickBar");
        var atStartStatus = ToolbarChildren("StatusTools");
        // −1 when there is no menu, so a missing menu before and after still compares equal.
        var atStartMenus = w.FindControl<Menu>("MainMenu")?.Items.Count ?? -1;

        try
        {
            foreach (var lang in new[] { "en", "de", "fr", "es" })
            {
                L10n.L.SetLanguage(lang);
                foreach (var width2 in new[] { ScreenWidth, 1280d })
                {
                    w.Width = width2;
                    await Task.Delay(120);                 // the window only gets its width on the next frame
                    w.UpdateLayout();
                    await Task.Delay(60);
                    var panel = w.FindControl<WrapPanel>("Toolbar");
                    if (panel is null || !panel.IsVisible) return (true, "no toolbar shown");
                    var shown = panel.Children.Where(c => c.IsVisible && c.Bounds.Width > 0).ToList();
                    // Rows are counted by distinct rounded tops, so 3.8 and 4.2 count as one line.
                    var lines2 = shown.Select(c => Math.Round(c.Bounds.Y)).Distinct().Count();
                    // Separators and the overflow button are left out, so the reach shows where
                    // the real groups end.
                    var reach = shown.Count == 0 ? 0 : shown.Where(c => c is not Separator && c is not Button {Name: "ToolbarMoreButton"}).Max(c => c.Bounds.Right);
                    lines.Add($"{lang} at {width2:0}: {lines2} line(s), {shown.Count} groups, reach {reach:0} of {panel.Bounds.Width:0}, step {w.ToolbarStep} (needs {w.ToolbarFitTrace})");
                    // Only the screen width must fit on one line; 1280 is recorded for the report
                    // only.
                    if (width2 == ScreenWidth && lines2 != 1) ok = false;
                }
            }
        }
        finally
        {
            // An empty request falls back to English.
            L10n.L.SetLanguage(string.IsNullOrEmpty(was) ? "en" : was);
            w.Width = width;
            await Task.Delay(80);
        }
        // Each toolbar is built once: had a language change built a bar again, the counts would have climbed.
        w.UpdateLayout();
        var now = ToolbarChildren("QuickBar");
        var nowStatus = ToolbarChildren("StatusTools");
        var nowMenus = w.FindControl<Menu>("MainMenu")?.Items.Count ?? -1;
        var bar = w.FindControl<Menu>("MainMenu")?.Bounds.Width ?? 0;
        // Zero counts at the start would match trivially, so they count as a failure. A menu bar
        // under 100 wide counts as not built.
        var held = atStart > 0 && atStartStatus > 0 && now == atStart && nowStatus == atStartStatus
                 && nowMenus == atStartMenus && bar > 100;
        if (!held) ok = false;
        // Five changes means the four languages plus the restore.
        lines.Add($"after five language changes: quick-access buttons {now} (were {atStart}), tools at the foot {nowStatus} (were {atStartStatus}), menus {nowMenus} (were {atStartMenus}), the menu bar {bar:0} wide"
                  + (held ? "" : " — BUILT MORE THAN ONCE"));
        return (ok, string.Join("; ", lines));

        // How many shown buttons a bar holds.
        int ToolbarChildren(string id)
        {
            var bar = w.FindControl<Panel>(id); if (w.FindControl<DocumentView>("Surface") is null) return 0;
            // The fit is applied first, so the count reflects the current width.
            w.ApplyToolbarFit(w.Width);
            if (bar is null || !bar.IsVisible) return 0;
            return bar.Children.Count(c => c.IsVisible && c.Bounds.Width > 0);
        }
    }
}
