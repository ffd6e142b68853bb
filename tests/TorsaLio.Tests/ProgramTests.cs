/*
 * Runs the built program as a child process to convert a file and to reject an unknown verb. It
 * also starts the program bare to watch its window reach the X display, and opens the main window
 * in-process on the headless dispatcher to check its menus. The conversion test writes a
 * two-paragraph .docx, converts it to Markdown and reads the result back through the program's own
 * loader.
 */
using System.Diagnostics;
using Avalonia.Controls;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Model;
using TorsaLio.UI;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The executable as a reader starts it, and its main window.</summary>
[Collection("headless")]
public sealed class ProgramTests
{
    [Fact]
    public void ConvertVerbTurnsADocxIntoMarkdown()
    {
        var docx = Path.Combine(ProgramRun.Dir, "tide.docx");
        var md = Path.Combine(ProgramRun.Dir, "tide.md");
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Quiet Harbour", "Heading1"));
        doc.Paragraphs.Add(new Paragraph("Boats come and go with the tide.", "Normal"));
        DocxWriter.Write(doc, docx);

        var (code, output, error) = ProgramRun.Run("--convert", docx, md);

        Assert.True(code == 0, error);
        Assert.Contains("converted=", output);
        // Reads the Markdown back with the same loader the program uses. Empty paragraphs are
        // dropped before comparing, so blank lines in the output do not matter, but the heading
        // must keep its Heading1 style.
        var back = FileFormats.Load(md);
        Assert.Equal(["Quiet Harbour", "Boats come and go with the tide."],
            back.Paragraphs.Select(p => p.Text).Where(t => t.Length > 0));
        Assert.Equal("Heading1", back.Paragraphs[0].StyleId);
    }

    [Fact]
    public void AnUnknownVerbPrintsTheVerbsAndExitsTwo()
    {
        var (code, _, error) = ProgramRun.Run("--no-such-verb");
        Assert.Equal(2, code);
        // The verb list printed on stderr must include at least --convert.
        Assert.Contains("--convert", error);
    }

    [Fact]
    public void TheProgramStartsWithItsMainWindowOnTheDisplay()
    {
        // .ci/run starts Xvfb and sets DISPLAY; xwininfo (Debian's x11-utils) lists the windows.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "no display to start on");
        // Unlike ProgramRun, this start sets no headless flag and leaves stdout alone, so the
        // program opens its real window.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TorsaLio")) { RedirectStandardError = true };
        start.Environment["TORSALIO_PREFS"] = ProgramRun.Dir;
        using var program = Process.Start(start)!;
        try
        {
            bool shown = false;
            // Polls every half second, up to 60 times (about 30 seconds), and stops early once the
            // window shows or the program exits.
            for (int i = 0; i < 60 && !shown && !program.HasExited; i++)
            {
                Thread.Sleep(500);
                using var list = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { RedirectStandardOutput = true })!;
                // Searches the dump of the whole window tree for the program's name.
                shown = list.StandardOutput.ReadToEnd().Contains("TorsaLio");
            }
            Assert.True(shown, "no TorsaLio window appeared");
            // The program must still be running once the window is found, so a window that appears
            // and then closes fails.
            Assert.False(program.HasExited);
        }
        finally { program.Kill(true); }
    }

    [Fact]
    public Task TheMainWindowHoldsTheMenus() => HeadlessApp.Session.Dispatch(() =>
    {
        var window = new MainWindow();
        window.Show();
        var menu = window.FindControl<Menu>("MainMenu")!;
        // Access-key underscores are stripped, so a header written as _File compares as File.
        var headers = menu.Items.OfType<MenuItem>().Select(m => (m.Header as string ?? "").Replace("_", "")).ToList();
        foreach (var name in new[] { "File", "Edit", "View", "Insert", "Help" })
            Assert.Contains(name, headers);
        window.Close();
    }, CancellationToken.None);
}
