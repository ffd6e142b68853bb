/*
 * The audit verbs are run as the program itself through ProgramRun.Run, which hands back the exit
 * code, standard output and standard error, and each test matches the report lines a verb prints;
 * a verb given an argument it cannot use ends with code 2 and a usage line on error. The other
 * tests call the parts the audits rest on directly: the embedded translation template, the
 * editor's move of a dragged selection, and SystemOpen's Linux openers through its RunForAudit
 * hook. Being in the "headless" collection, these tests do not run alongside the other tests of
 * that collection.
 */
using System.Text.Json;
using TorsaLio.Editing;
using TorsaLio.L10n;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.UI;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The verbs that audit the window on Avalonia.Headless, each on its smallest scope, and
/// the rules the audits rest on.</summary>
[Collection("headless")]
public sealed class AuditVerbTests
{
    [Fact]
    public void KeyAuditPressesEveryKeyOfOneSet()
    {
        var (code, output, _) = ProgramRun.Run("--keyaudit", "standard");
        Assert.Equal(0, code);
        // The backreference \1 makes the verified count equal the pressed count: "120 keys
        // pressed, 120 verified" matches, "120 keys pressed, 119 verified" does not.
        Assert.Matches(@"KEYS standard: (\d+) keys pressed, \1 verified .*, 0 failed", output);
    }

    [Fact]
    public void KeyAuditRefusesAnUnknownSet()
    {
        var (code, _, error) = ProgramRun.Run("--keyaudit", "no-such-set");
        // Code 2 is the same answer the program gives to --functions with no path, below.
        Assert.Equal(2, code);
        Assert.Contains("no such keyboard set: no-such-set", error);
    }

    [Fact]
    public void FitAuditDragsWordsAndKeepsReadModeToReading()
    {
        var (_, output, _) = ProgramRun.Run("--fitaudit");
        var lines = output.Split('\n');
        Assert.Contains(lines, l => l.StartsWith("FIT 1366 x 768"));
        // Every dialog and menu fits the small screen, and the page's gestures hold.
        foreach (var kind in new[] { "DIALOG ", "MENU ", "CONTEXT ", "DRAG ", "READMODE ", "PASTE ", "MENUKEYS " })
        {
            Assert.Contains(lines, l => l.StartsWith(kind));
            // Each kind must appear at least once and no line of that kind may say FAILS; a kind
            // missing altogether already fails on the Contains before it.
            Assert.DoesNotContain(lines, l => l.StartsWith(kind) && l.Contains("FAILS"));
        }
        Assert.Contains(lines, l => l.StartsWith("DRAG ") && l.Contains("moved True, still selected True"));
    }

    [Fact]
    public void DialogNamesFindsEveryControlNamed()
    {
        var (code, output, _) = ProgramRun.Run("--dialognames", "en");
        Assert.Equal(0, code);
        Assert.Contains("DIALOG en Font:", output);
        // \d{2} asks for a two-digit count of dialogs, so 10 to 99 of them.
        Assert.Matches(@"NAMES en: \d{2} dialogs, \d+ controls, 0 unnamed, 0 errors", output);
    }

    [Fact]
    public void MenuParityFindsEveryCommand()
    {
        var (code, output, _) = ProgramRun.Run("--menuparity", "en");
        Assert.Equal(0, code);
        // As in the key audit, \1 ties the present count to the checked count.
        Assert.Matches(@"PARITY en: (\d+) commands checked, \1 present, 0 missing", output);
    }

    [Fact]
    public void FunctionsWritesTheRecordOfWhatWorks()
    {
        string path = Path.Combine(ProgramRun.Dir, "functions.json");
        var (code, output, _) = ProgramRun.Run("--functions", path);
        Assert.Equal(0, code);
        Assert.Contains("FUNCTIONS desktop", output);
        using var record = JsonDocument.Parse(File.ReadAllText(path));
        var root = record.RootElement;
        // The record nests menus, then the menu's name, then the item's path, ending in its
        // shortcut; files and dialogs map a function straight to one word.
        Assert.Equal("Ctrl+C", root.GetProperty("menus").GetProperty("main menu").GetProperty("Edit ▸ Copy").GetString());
        Assert.Equal("works", root.GetProperty("files").GetProperty("save and reopen .docx").GetString());
        Assert.Equal("opens", root.GetProperty("dialogs").GetProperty("Font").GetString());
        // Without LibreOffice, .doc is read by TorsaLio itself and the record does not claim Word.
        Assert.DoesNotContain("Microsoft Word on this machine", root.GetProperty("files").GetProperty("open .doc").GetString());
    }

    [Fact]
    public void FunctionsWithoutAnOutputIsASlip()
    {
        var (code, _, error) = ProgramRun.Run("--functions");
        Assert.Equal(2, code);
        Assert.Contains("usage: --functions <out.json>", error);
    }

    [Fact]
    public void L10nChecksAgainstTheEmbeddedTemplate()
    {
        var (code, output, _) = ProgramRun.Run("--l10n");
        Assert.Equal(0, code);
        // The "template: " before and " strings" after pin the count to exactly four digits.
        Assert.Matches(@"template: \d{4} strings", output);
    }

    [Fact]
    public void TemplateKeysContextsAndPluralsAsLLooksThemUp()
    {
        var pot = L.Template();
        Assert.NotNull(pot);
        Assert.True(pot!.Has("Cancel"));
        // L.NC("style", "Normal") and L.C look up context + U+0004 + English.
        Assert.True(pot.Has("style\u0004Normal"));
        // L.Tn keys its entry by the English singular.
        Assert.NotNull(pot.GetPlural("{0} result"));
    }

    [Fact]
    public void KeysParsesEverySetAndTheDigitGestures()
    {
        var (code, output, _) = ProgramRun.Run("--keys", "standard");
        Assert.Equal(0, code);
        Assert.Contains("== standard:", output);
        // The menu's "Ctrl+3" is written "Ctrl+D3" for Avalonia, and the line shows it read back
        // as Control with the key D3.
        Assert.Contains("menu Ctrl+3 -> \"Ctrl+D3\" parses as Control+D3", output);
        Assert.DoesNotContain("UNPARSED", output);
        Assert.DoesNotContain("WRONG KEY", output);
    }

    [Fact]
    public void DroppedWordsStaySelected()
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Every word here"));
        doc.Paragraphs.Add(new Paragraph("Land somewhere"));
        var ed = new Editor(doc);
        // (0,0) to (0,6) selects "Every " with its space; dropped at (1,5), just after "Land ", it
        // gives "Land Every somewhere".
        ed.SetSelection(new DocPosition(0, 0), new DocPosition(0, 6));
        Assert.True(ed.MoveSelectionTo(EditContext.Body, new DocPosition(1, 5), copy: false));
        Assert.Equal("Land Every somewhere", doc.Paragraphs[1].Text);
        Assert.Equal("Every ", ed.SelectedText());
        // A drop inside the selection itself moves nothing.
        Assert.False(ed.MoveSelectionTo(EditContext.Body, new DocPosition(1, 7), copy: false));
    }

    [Fact]
    public async Task TheDesktopsOpenersAreAskedInTurn()
    {
        var asked = new List<string>();
        try
        {
            // The first opener that runs decides: a refusal is a non-zero exit status.
            SystemOpen.RunForAudit = (program, _) => { asked.Add(program); return 1; };
            Assert.False(await SystemOpen.LinuxAsync("mailto:?body=x"));
            Assert.Equal(["gio"], asked);
            // An opener that cannot be started hands the address to the next.
            SystemOpen.RunForAudit = (program, _) => program == "xdg-open" ? 0 : null;
            Assert.True(await SystemOpen.LinuxAsync("mailto:?body=x"));
            SystemOpen.RunForAudit = (_, _) => null;
            // When no opener can be started at all the answer is null, not false.
            Assert.Null(await SystemOpen.LinuxAsync("mailto:?body=x"));
        }
        finally { SystemOpen.RunForAudit = null; }
    }
}
