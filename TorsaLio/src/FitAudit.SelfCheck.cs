using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TorsaLio.Editing;
using TorsaLio.Layout;
using TorsaLio.Model;
using System.Diagnostics;

namespace TorsaLio.UI;

/// <summary>
/// The fit audit runs in a separate process whose stdout is redirected — the same shape as the command-line tools.
/// Running it inside the app would print through the window with its output swallowed,
/// which is precisely the kind of thing that looks like the check ran when it did not.
/// </summary>
internal static partial class FitAudit
{
    /// <summary>
    /// A READ MODE audit that ran and failed must fail the release again.
    /// </summary>
    public static (bool ok, string detail) ReadModeSelfCheck()
    {
        // The audit runs only when no earlier output is cached. If that run fails before output is
        // captured, the line stays empty and the check fails.
        if (_lastAudit == null) SelfCheck();
        string line = _lastAudit?.LastOrDefault(l => l.StartsWith("READMODE ")) ?? "";
        return (line.Contains("changed nothing and opened nothing")
                && line.Contains("Ctrl+C copied them") && line.Contains("saved to a file read back the same")
                && line.Contains("reading's own menu and no other") && line.Contains("the link asked for once")
                && line.Contains("Escape left and typing came back")
                && !line.Contains("FAILS"), line.Length > 0 ? line : "the audit printed no READMODE line");
    }

    /// <returns>(passed, what was checked or what went wrong)</returns>
    public static (bool ok, string detail) SelfCheck()
    {
        string exe = Environment.ProcessPath ?? "";
        string dir = Path.GetDirectoryName(exe) ?? "";
        // On Windows a TorsaLio-cli.exe beside this executable is preferred. Elsewhere the
        // running executable is started again.
        if (OperatingSystem.IsWindows() && File.Exists(Path.Combine(dir, "TorsaLio-cli.exe"))) exe = Path.Combine(dir, "TorsaLio-cli.exe");
        if (!File.Exists(exe)) return (false, "no executable to run the audit in: " + exe);
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("--fitaudit");
        psi.Environment["TORSALIO_HEADLESS"] = "1";
        // The child does not inherit this process's TORSALIO_PREFS value.
        psi.Environment.Remove("TORSALIO_PREFS");
        try
        {
            using var p = Process.Start(psi)!;
            // Both pipes are drained asynchronously before waiting, so a child that fills stdout
            // or stderr cannot block on a write while this side waits for it to exit.
            Task<string> stdout = p.StandardOutput.ReadToEndAsync(), stderr = p.StandardError.ReadToEndAsync();
            // 300_000 ms is five minutes. Kill(true) takes the whole process tree, and a failed
            // kill is ignored so the timeout message still comes back.
            if (!p.WaitForExit(300_000)) { try { p.Kill(true); } catch { } return (false, "the fit audit did not finish within five minutes"); }
            // Splitting on '\n' and trimming '\r' accepts both LF and CRLF output.
            var audit = stdout.Result.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            _lastAudit = audit;
            // The last matching line wins. A missing line becomes "", which fails every Contains
            // and EndsWith test below.
            string fit = audit.LastOrDefault(l => l.StartsWith("FIT ")) ?? "";
            string ctx = audit.LastOrDefault(l => l.StartsWith("CONTEXT ")) ?? "";
            string mini = audit.LastOrDefault(l => l.StartsWith("MINIBAR ")) ?? "";
            string readMode = audit.LastOrDefault(l => l.StartsWith("READMODE ")) ?? "";
            // At most eight failure lines are listed. The missing-line notes are added afterwards,
            // so the list can grow past eight.
            var problems = audit.Where(l => l.Contains("DOES NOT FIT") || l.Contains("— FAILS")).Take(8).ToList();
            foreach (string must in new[] { "TOOLBAR ", "WIDEN ", "TOOLLINES ", "MENUKEYS " })
                if (!audit.Any(l => l.StartsWith(must))) problems.Add("the audit printed no " + must.Trim() + " line");
            int dialogs = audit.Count(l => l.StartsWith("DIALOG ")), menus = audit.Count(l => l.StartsWith("MENU "));
            bool ok = p.ExitCode == 0 && fit.EndsWith(" 0 failures") && dialogs >= 40 && menus >= 9
                    && ctx.Contains("opened 1 time(s) by the release") && mini.Contains("opened upward: ") && !mini.Contains("NO")
                    && readMode.Contains("Escape left and typing came back")
                    && problems.Count == 0;
            string done = stderr.Result;
            return (ok, $"{fit} | {ctx} | {mini} | {(readMode.Length > 0 ? readMode : "READMODE: no line")}{(problems.Count > 0 ? " | " + string.Join(" | ", problems) : "")}{(ok ? "" : $" | exit {p.ExitCode}; {(done.Length > 300 ? done[..300] : done)}")}");
        }
        catch (Exception ex) { return (false, ex.GetType().Name + ": " + ex.Message); }
    }

    // Console.WriteLine goes to stdout, which is the point — the runner captures it.
    private static void Check(string kind, string name, bool ok, string detail, ref int bad)
    {
        Console.WriteLine($"{kind} {name}: {detail}{(ok ? "" : "  — DOES NOT FIT")}");
        if (!ok) bad++;
    }

    /// <summary>A control's automation peer — what a screen reader and the automation harness read its name from.</summary>
    internal static AutomationPeer AutomationPeerOf(Control c) => ControlAutomationPeer.CreatePeerForElement(c);

    private static Point? CaretSpot(Editor ed, DocumentView view, Window w, DocPosition p)
    {
        ed.SetCaret(p);
        w.UpdateLayout();
        var r = view.CaretRect();
        // The point is one pixel inside the caret's left edge at half its height, in window
        // coordinates. It is null when there is no caret rect.
        return r is { } rr ? view.TranslatePoint(new Point(rr.X + 1, rr.Y + rr.Height / 2), w) : null;
    }

    /// <summary>A menu header's TEXT, with the keyboard-shortcut underscores removed — "_File" and "File" are the same menu.</summary>
    internal static string HeaderText(object? header) => (MenuParity.HeaderText(header) ?? "").Replace("_", "");

    /// <summary>
    /// -1 means no such panel, which keeps it apart from an empty panel's 0.
    /// </summary>
    private static int PanelChildren(string name, Window w) => w.FindControl<Panel>(name)?.Children.Count ?? -1;

    internal static string WhatALabelSays(Button b)
    {
        string tip = ToolTip.GetTip(b) as string ?? "";
        var labels = b.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").Where(t => t.Length > 0).ToList();
        string name = labels.Count > 1 ? labels[^1] : (tip.Length > 0 ? tip : labels.FirstOrDefault() ?? "?");
        return name.Length > 18 ? name[..18] : name;
    }

    /// <summary>
    /// Values round to whole numbers: X 10.4, Y 20, size 100.6×30 gives "10,20 101x30".
    /// </summary>
    internal static string R(Rect? r) => r is { } v ? $"{v.X:0},{v.Y:0} {v.Width:0}x{v.Height:0}" : "none";
    /// <summary>Two menus are separate only when both have a rect and the rects do not overlap; a missing rect or two popups OVERLAPPING read as false.</summary>
    internal static bool MenusSeparate(Rect? a, Rect? b) => a is { } x && b is { } y && !x.Intersects(y);
}
