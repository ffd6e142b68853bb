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
    private static readonly string Dir = Directory.CreateTempSubdirectory("torsalio-program-").FullName;

    /// <summary>Runs the built program with the given arguments, its settings in a folder of the test's own.</summary>
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TorsaLio.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["XDG_CONFIG_HOME"] = Dir;
        start.Environment["TORSALIO_HEADLESS"] = "1";
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(120_000), "the program did not finish");
        return (p.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void ConvertVerbTurnsADocxIntoMarkdown()
    {
        var docx = Path.Combine(Dir, "tide.docx");
        var md = Path.Combine(Dir, "tide.md");
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Quiet Harbour", "Heading1"));
        doc.Paragraphs.Add(new Paragraph("Boats come and go with the tide.", "Normal"));
        DocxWriter.Write(doc, docx);

        var (code, output, error) = Run("--convert", docx, md);

        Assert.True(code == 0, error);
        Assert.Contains("converted=", output);
        var back = FileFormats.Load(md);
        Assert.Equal(["Quiet Harbour", "Boats come and go with the tide."],
            back.Paragraphs.Select(p => p.Text).Where(t => t.Length > 0));
        Assert.Equal("Heading1", back.Paragraphs[0].StyleId);
    }

    [Fact]
    public void AnUnknownVerbPrintsTheVerbsAndExitsTwo()
    {
        var (code, _, error) = Run("--no-such-verb");
        Assert.Equal(2, code);
        Assert.Contains("--convert", error);
    }

    [Fact]
    public Task TheMainWindowHoldsTheMenus() => HeadlessApp.Session.Dispatch(() =>
    {
        var window = new MainWindow();
        window.Show();
        var menu = window.FindControl<Menu>("MainMenu")!;
        var headers = menu.Items.OfType<MenuItem>().Select(m => (m.Header as string ?? "").Replace("_", "")).ToList();
        foreach (var name in new[] { "File", "Edit", "View", "Insert", "Help" })
            Assert.Contains(name, headers);
        window.Close();
    }, CancellationToken.None);
}
