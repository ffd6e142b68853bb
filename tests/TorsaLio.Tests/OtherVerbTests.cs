/*
 * Drives the built program through ProgramRun for verbs outside publishing: layout and leaf dumps,
 * caret and typing timings, font lookup, About, licence keys, recovery copies, speech voices, the
 * clipboard and the CSL suite. Each test checks the exit code and the text the verb prints. Most
 * tests share one three-paragraph .docx, written once into the run's preferences folder, so every
 * verb sees the same heading, wrapping body paragraph and short line. The speech test listens on a
 * Unix socket and answers the speech protocol there before the program starts. Three tests run
 * in-process on the headless dispatcher instead, calling the engine self-test checks and two
 * window checks directly.
 */
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using TorsaLio.Editing;
using TorsaLio.Io.Docx;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Text;
using TorsaLio.UI;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>The layout and typing checks, About, the licence commands, recovery, voices, the
/// clipboard, the CSL suite and the Windows-only verbs, each run as a reader starts it.</summary>
[Collection("headless")]
public sealed class OtherVerbTests
{
    /// <summary>
    /// Initialised once, when the class is first used. Every test only reads this path and none
    /// rewrites it, so the counts asserted below (three paragraphs, one page) hold for every fact.
    /// </summary>
    private static readonly string Harbour = MakeDocx();

    /// <summary>
    /// Writes the fixture into ProgramRun.Dir, the same folder the program is told to use for its
    /// preferences, and returns its full path.
    /// </summary>
    private static string MakeDocx()
    {
        var path = Path.Combine(ProgramRun.Dir, "harbour.docx");
        var doc = Document.CreateEmpty();
        // Clearing first leaves only the three paragraphs added below. The dumps and the SPEED
        // json count exactly these (paras 0..2, paragraphs=3).
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("Quiet Harbour", "Heading1"));
        // This is the one paragraph meant to wrap. DumpLeafPrintsEveryLineOfTheLeaf depends on its
        // length, so shortening it changes the expected line count.
        doc.Paragraphs.Add(new Paragraph("Boats come and go with the tide, and the harbour master counts them all day long from the stone tower.", "Normal"));
        doc.Paragraphs.Add(new Paragraph("A short one.", "Normal"));
        DocxWriter.Write(doc, path);
        return path;
    }

    [Fact]
    public void DumpLayoutListsTheSectionAndItsPages()
    {
        // With --all the dump covers the section and its paragraphs as well as the pages and
        // leaves. Each expected line is matched as a substring, so extra output does not fail the
        // test.
        var (code, output, error) = ProgramRun.Run("--dumplayout", Harbour, "--all");
        // Passing stderr as the message makes a non-zero exit show the program's own complaint.
        Assert.True(code == 0, error);
        Assert.Contains("S1: paras 0..2", output);
        Assert.Contains("p0: 'Quiet Harbour' style=Heading1", output);
        Assert.Contains("pages=1", output);
        Assert.Contains("leaf 1: S1 display=1 blank=False", output);
    }

    [Fact]
    public void DumpLeafPrintsEveryLineOfTheLeaf()
    {
        var (code, output, error) = ProgramRun.Run("--dumpleaf", Harbour, "1");
        Assert.True(code == 0, error);
        // RemoveEmptyEntries drops the empty piece after the final newline, so lines[0] is the
        // first printed line, the leaf header.
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("leaf 1: S1", lines[0]);
        // The heading, the body paragraph wrapped onto two lines, and the short one.
        Assert.Equal(4, lines.Count(l => l.TrimStart().StartsWith("x=")));
        Assert.Contains("style=Heading1 'Quiet Harbour'", output);
    }

    [Fact]
    public void DumpLeafRefusesALeafThatIsNotThere()
    {
        // Each of the three misuses of the verb exits 2: a leaf beyond the single one the fixture
        // lays out, an operand that is not a number, and no leaf operand at all.
        var (code, _, error) = ProgramRun.Run("--dumpleaf", Harbour, "5");
        Assert.Equal(2, code);
        Assert.Contains("has 1 leaves; there is no leaf 5", error);
        (code, _, error) = ProgramRun.Run("--dumpleaf", Harbour, "first");
        Assert.Equal(2, code);
        Assert.Contains("whole number from 1", error);
        (code, _, error) = ProgramRun.Run("--dumpleaf", Harbour);
        Assert.Equal(2, code);
        Assert.Contains("usage: --dumpleaf", error);
    }

    [Fact]
    public void CaretsFindsEveryCaretInPlace()
    {
        var (code, output, error) = ProgramRun.Run("--carets", Harbour);
        Assert.True(code == 0, error + output);
        // The position count only has to be positive, since it depends on how the text is laid
        // out. The paragraph count and the zero misplaced carets are exact.
        Assert.Matches(@"CARETS: [1-9]\d* positions in 3 paragraphs; 0 paragraphs with a caret out of place", output);
    }

    [Fact]
    public void SpeedReportsItsTimingsAsJson()
    {
        // --json makes the verb print its figures as one JSON object after a SPEED prefix. Three
        // keystrokes keep the run short.
        var (code, output, error) = ProgramRun.Run("--speed", Harbour, "--keystrokes", "3", "--json");
        Assert.True(code == 0, error);
        // Single fails the test if the prefix appears on no line or on more than one.
        var line = output.Split('\n').Single(l => l.StartsWith("SPEED "));
        // The range slice drops the prefix so that only the JSON text reaches the parser. The
        // using disposes the parsed document's pooled memory.
        using var json = JsonDocument.Parse(line["SPEED ".Length..]);
        var root = json.RootElement;
        Assert.Equal("harbour.docx", root.GetProperty("file").GetString());
        Assert.Equal(1, root.GetProperty("pages").GetInt32());
        Assert.Equal(3, root.GetProperty("paragraphs").GetInt32());
        Assert.Equal(3, root.GetProperty("keystrokes").GetInt32());
        // Timings vary by machine, so only the ordering max ≥ median is checked, which holds for
        // any set of samples.
        Assert.True(root.GetProperty("keystroke_max_ms").GetInt64() >= root.GetProperty("keystroke_median_ms").GetInt64());
    }

    [Fact]
    public void TimeTypingTimesFiveKeysInTheBodyAndFiveInATable()
    {
        var (code, output, error) = ProgramRun.Run("--timetyping", Harbour, "1");
        Assert.True(code == 0, error);
        Assert.Contains("first layout", output);
        Assert.Contains("1 pages, 3 paragraphs", output);
        // Lines are counted by prefix, so the test pins the number of timed keys in each place but
        // not their durations.
        Assert.Equal(5, output.Split('\n').Count(l => l.StartsWith("body paragraph 1: keystroke insert")));
        Assert.Equal(5, output.Split('\n').Count(l => l.StartsWith("table cell: keystroke insert")));
    }

    [Fact]
    public void FontInfoDrawsTimesNewRomanInItsBundledTwin()
    {
        // Asks about the family at 12 points for the character a. The asserts expect the family to
        // resolve to a bundled face with a real glyph, no fallback, and file metrics for its
        // Regular face.
        var (code, output, error) = ProgramRun.Run("--fontinfo", "Times New Roman", "12", "a");
        Assert.True(code == 0, error);
        Assert.Contains("Liberation Serif", output.Split('\n')[0]);   // among the bundled faces
        Assert.Contains("family='Times New Roman' resolved=True glyphTypeface='Liberation Serif'", output);
        Assert.Contains("U+0061 'a' hasGlyph=True fallback=-", output);
        Assert.Contains("file metrics Regular:", output);
    }

    [Fact]
    public void AboutNamesTheVersionBuildAndLicence()
    {
        var (code, output, error) = ProgramRun.Run("--about");
        Assert.True(code == 0, error);
        // With no multiline option, ^ anchors at the start of the whole output, so the name and a
        // major.minor version must be the very first thing printed.
        Assert.Matches(@"^TorsaLio \d+\.\d+", output);
        Assert.Contains("Build: ", output);
        Assert.Contains("Privacy.", output);
        Assert.Contains("Licence file — looked in:", output);
    }

    [Fact]
    public void LicenceStatusReportsTheTrialOnceItHasBegun()
    {
        // A publishing output counts a day of the trial.
        var md = Path.Combine(ProgramRun.Dir, "trial.md");
        File.WriteAllText(md, "# Trial\n\nOne day of use.\n");
        // The run uses the shared preferences folder, so the day it records is where the status
        // query below looks.
        var (code, _, error) = ProgramRun.Run("--convert", md, Path.Combine(ProgramRun.Dir, "trial.pdf"));
        Assert.True(code == 0, error);
        (code, var output, error) = ProgramRun.Run("--license", "status");
        Assert.True(code == 0, error);
        // The number left is not fixed, and "days?" also accepts the singular, so the test holds
        // whatever count remains.
        Assert.Matches(@"Trial — \d+ days? of use left", output);
    }

    [Fact]
    public void ALicenceSignedByAnotherKeyIsRefusedEverywhere()
    {
        // A fresh temporary folder keeps this key pair and licence apart from the shared
        // preferences folder. Only the install step is checked against that folder.
        var dir = Directory.CreateTempSubdirectory("torsalio-licence-").FullName;
        var pem = Path.Combine(dir, "keys", "other.pem");
        var lic = Path.Combine(dir, "other.skyelicense");
        // Creates the signing key in a keys subfolder that does not yet exist. The repeat call on
        // the next line targets the same, now existing, path.
        Assert.Equal(0, ProgramRun.Run("--license", "keygen", pem).Code);
        Assert.Equal(3, ProgramRun.Run("--license", "keygen", pem).Code);   // never replaced
        // The licence is signed with the new key rather than the one the build carries, so every
        // later verb must turn it down.
        Assert.Equal(0, ProgramRun.Run("--license", "make", pem, lic, "--licensee", "Somebody Else").Code);

        // check reports its refusal on stdout with exit 1. install and makekeys below report on
        // stderr instead.
        var (code, output, _) = ProgramRun.Run("--license", "check", lic);
        Assert.Equal(1, code);
        Assert.Contains("signature does not match", output);
        (code, _, var error) = ProgramRun.Run("--license", "install", lic);
        Assert.Equal(1, code);
        Assert.Contains("not accepted", error);
        // A refused install must leave nothing in the preferences folder where an installed
        // licence would go.
        Assert.False(File.Exists(Path.Combine(ProgramRun.Dir, "license.skyelicense")));
        var list = Path.Combine(dir, "keys.txt");
        (code, _, error) = ProgramRun.Run("--license", "makekeys", pem, list, "--count", "2", "--first", "1");
        // makekeys is refused before it writes anything: the list file must not exist afterwards.
        Assert.Equal(1, code);
        Assert.Contains("not accepted by this build's public key", error);
        Assert.False(File.Exists(list));
    }

    [Fact]
    public void RecoverListsTheCopiesWaiting()
    {
        var folder = Path.Combine(ProgramRun.Dir, "recovery");   // the run's preferences folder is Dir
        Directory.CreateDirectory(folder);
        // The copy's name carries a title, a tilde tag and the .recovery.docx ending. The listing
        // shows the title alone, followed by a time and a size.
        var copy = Path.Combine(folder, "My Novel ~0a1b2c3d.recovery.docx");
        // Overwrite is on, so a copy left by an earlier failed run does not make the copy throw.
        File.Copy(Harbour, copy, true);
        try
        {
            var (code, output, error) = ProgramRun.Run("--recover");
            Assert.True(code == 0, error);
            Assert.Contains("1 waiting in " + folder, output);
            // The leading newline and two spaces pin the entry to its own indented line. The date,
            // time and size are matched by shape because they vary from run to run.
            Assert.Matches(@"\n  My Novel +\d{4}-\d\d-\d\d \d\d:\d\d +[\d,]+ bytes", output);
        }
        finally
        {
            // Deleted in finally, so a failed assert does not leave a copy in the folder that
            // every other run of the program shares.
            File.Delete(copy);
        }
        // Once the copy is gone, the same verb must report the folder as empty.
        Assert.Contains("nothing waiting in", ProgramRun.Run("--recover").Out);
    }

    [Fact]
    public void VoicesListsTheVoicesAndReadsAlongWordByWord()
    {
        // Speech Dispatcher's own address variable points the program at a socket that answers
        // its wire protocol, so the run needs no sound and no daemon.
        var socketPath = Path.Combine(Directory.CreateTempSubdirectory("torsalio-ssip-").FullName, "speechd.sock");
        // A Unix domain stream socket with a backlog of one. The task below accepts a single
        // client and serves only that connection.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen(1);
        // Runs on a pool thread and answers each request line with the reply code the protocol
        // expects. In a multi-line reply, every line but the last has a dash after the code.
        var served = Task.Run(() =>
        {
            using var client = listener.Accept();
            using var stream = new NetworkStream(client);
            using var reader = new StreamReader(stream);
            // The protocol ends lines with CR LF. AutoFlush sends each reply as soon as it is
            // written; otherwise the program would wait on an answer still held in the buffer.
            using var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
            // Loops until the client closes the connection (ReadLine returns null) or sends QUIT.
            while (reader.ReadLine() is { } line)
            {
                if (line.StartsWith("SET SELF CLIENT_NAME")) writer.WriteLine("208 OK CLIENT NAME SET");
                else if (line.StartsWith("SET SELF NOTIFICATION")) writer.WriteLine("220 OK NOTIFICATION SET");
                else if (line.StartsWith("SET SELF SSML_MODE")) writer.WriteLine("219 OK SSML MODE SET");
                else if (line == "GET OUTPUT_MODULE") writer.Write("251-espeak-ng\r\n251 OK GET RETURNED\r\n");
                else if (line.StartsWith("SET SELF OUTPUT_MODULE")) writer.WriteLine("216 OK OUTPUT MODULE SET");
                else if (line == "LIST OUTPUT_MODULES") writer.Write("250-espeak-ng\r\n250 OK MODULE LIST SENT\r\n");
                else if (line == "LIST SYNTHESIS_VOICES") writer.Write("249-English\ten\tnone\r\n249-German\tde\tnone\r\n249 OK VOICE LIST SENT\r\n");
                else if (line == "SPEAK")
                {
                    writer.WriteLine("230 OK RECEIVING DATA");
                    // After the 230 reply the client sends the text line by line, ended by a lone
                    // dot. This loop reads and discards it.
                    while (reader.ReadLine() is { } data && data != ".") { }
                    writer.Write("225-7\r\n225 OK MESSAGE QUEUED\r\n");
                    Thread.Sleep(200);   // the events of a message come after its reply
                    // Sends two index-mark events, marks 0 and 1, for message 7, then an end
                    // event. The program reports them as word 0..3 ("Two") and word 4..10
                    // ("words.") of the text it was given.
                    foreach (var mark in new[] { "0", "1" }) writer.Write($"700-7\r\n700-1\r\n700-{mark}\r\n700 INDEX MARK\r\n");
                    writer.Write("702-7\r\n702-1\r\n702 END\r\n");
                }
                else if (line == "QUIT") { writer.WriteLine("231 HAPPY HACKING"); break; }
                else writer.WriteLine("300 ERR UNKNOWN");
            }
        });
        // Set before the run so the child inherits it, since a new ProcessStartInfo copies this
        // process's environment.
        Environment.SetEnvironmentVariable("SPEECHD_ADDRESS", "unix_socket:" + socketPath);
        try
        {
            var (code, output, error) = ProgramRun.Run("--voices", "--silent", "Two words.");
            Assert.True(code == 0, error);
            Assert.Contains("engine: Linux (Speech Dispatcher)", output);
            Assert.Contains("voices: English — espeak-ng | German (de) — espeak-ng", output);
            Assert.Contains("word 0..3", output);
            Assert.Contains("word 4..10", output);
            Assert.Contains("finished", output);
            // Waits up to five seconds for the server task. The task ends only after QUIT or a
            // closed connection, so this also checks that the program hung up.
            Assert.True(served.Wait(5000));
        }
        finally
        {
            // Cleared in finally so that later runs from this process use the default address
            // again.
            Environment.SetEnvironmentVariable("SPEECHD_ADDRESS", null);
        }
    }

    [Fact]
    public void ClipboardReportsWhatTheClipboardHolds()
    {
        var (code, output, _) = ProgramRun.Run("--clipboard");
        // With neither display variable set, the verb must fail with exit 1. With either one set,
        // it succeeds and lists formats.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
        {
            Assert.Equal(1, code);
            Assert.Contains("no display: the clipboard is not reachable", output);
        }
        else
        {
            // The program's own clipboard, fresh with the process, holds no picture.
            Assert.Equal(0, code);
            Assert.Contains("formats:", output);
            Assert.Contains("picture: none", output);
        }
    }

    [Fact]
    public void CslTestScoresTheFixturesAndReportsTheMisses()
    {
        // Builds a tiny suite in a temp folder: two fixtures that share one style and one input
        // and differ only in the expected result.
        var dir = Directory.CreateTempSubdirectory("torsalio-csl-").FullName;
        var humans = Directory.CreateDirectory(Path.Combine(dir, "humans")).FullName;
        // The citation prints the author's short name, then the issued year in parentheses. The
        // input below therefore renders as a family name followed by its year.
        const string style = """
            <style xmlns="http://purl.org/net/xbiblio/csl" class="in-text" version="1.0">
              <info><id /><title /><updated>2009-08-10T04:49:00+09:00</updated></info>
              <citation><layout><names variable="author"><name form="short"/></names><date variable="issued" prefix=" (" suffix=")"><date-part name="year"/></date></layout></citation>
            </style>
            """;
        // Assembles one fixture in the suite's section format: mode, expected result, style, and a
        // single book item with one author and an issued year.
        static string Fixture(string result, string style) =>
            $">>===== MODE =====>>\ncitation\n<<===== MODE =====<<\n>>===== RESULT =====>>\n{result}\n<<===== RESULT =====<<\n"
            + $">>===== CSL =====>>\n{style}\n<<===== CSL =====<<\n"
            + ">>===== INPUT =====>>\n[{\"id\": \"ITEM-1\", \"type\": \"book\", \"author\": [{\"family\": \"Doe\", \"given\": \"John\"}], \"issued\": {\"date-parts\": [[2001]]}}]\n<<===== INPUT =====<<\n";
        // The file-name part before the underscore is the group the summary counts by. The name
        // fixture passes; the date fixture fails because its expected year differs from the
        // rendered one.
        File.WriteAllText(Path.Combine(humans, "name_Short.txt"), Fixture("Doe (2001)", style));
        File.WriteAllText(Path.Combine(humans, "date_Wrong.txt"), Fixture("Doe (1999)", style));
        var report = Path.Combine(dir, "report.txt");

        var (code, output, error) = ProgramRun.Run("--csltest", humans, dir, "--report", report);
        Assert.True(code == 0, error);
        // One pass out of two fixtures gives 50.0%.
        Assert.Contains("CSL test suite: 1 of 2 fixtures pass (50.0%)", output);
        Assert.Matches(@"name +1 of +1", output);
        Assert.Matches(@"date +0 of +1", output);
        // Only the failing fixture reaches the report: its expected text, then the actual text,
        // with the block closed by a blank line.
        Assert.Equal("=== date_Wrong\n--- expected\nDoe (1999)\n--- actual\nDoe (2001)\n\n", File.ReadAllText(report));
    }

    [Fact]
    public Task SelfTestsEngineChecksPass() => HeadlessApp.Session.Dispatch(() =>
    {
        // The engine's half of --selftest, on the line formatter the verb uses; the window's half
        // starts the program again for each audit and takes minutes, too long for this suite.
        var (passed, failed, summary) = SelfTest.RunChecks(new TorsaLio.Text.AvaloniaLineFormatter());
        // The summary is the assertion message, so a failing check is named in the test output.
        Assert.True(failed == 0, summary);
        // This is a lower bound rather than an exact count, so adding checks does not break the
        // test.
        Assert.True(passed >= 10, summary);
    }, CancellationToken.None);

    [Fact]
    public Task AMenuCommandTellsAScreenReaderItHoldsNoSubmenu() => HeadlessApp.Session.Dispatch(() =>
    {
        // One of --selftest's window checks (#233): every item answers expand/collapse.
        var zoom = new SwMenuItem { Header = "Zoom In" };
        var view = new SwMenuItem { Header = "View", ItemsSource = new[] { zoom } };
        // Both peers must offer the expand/collapse provider; ShowsMenu is what tells them apart.
        var command = ControlAutomationPeer.CreatePeerForElement(zoom).GetProvider<IExpandCollapseProvider>();
        var menu = ControlAutomationPeer.CreatePeerForElement(view).GetProvider<IExpandCollapseProvider>();
        Assert.NotNull(command);
        Assert.False(command.ShowsMenu);
        // The null-forgiving operator is needed because only command was asserted non-null.
        Assert.True(menu!.ShowsMenu);
    }, CancellationToken.None);

    [Fact]
    public Task AnUnderlineIsDrawnDarkUnderItsWord() => HeadlessApp.Session.Dispatch(() =>
    {
        // Another of --selftest's window checks (#168): the stroke is drawn, not faded to grey.
        var doc = Document.CreateEmpty();
        var editor = new Editor(doc);
        editor.InsertText("When we lived at Northdown Road.");
        // Offsets 17 to 26 of paragraph 0 cover the nine-letter word after "at", so only that word
        // is underlined.
        editor.SetSelection(new DocPosition(0, 17), new DocPosition(0, 26));
        editor.ToggleUnderline();
        // Lays the document out in a view control, so the first page's lines exist as the line
        // formatter drew them.
        var surface = new DocumentView();
        surface.LoadDocument(doc);
        // OfType keeps only the lines this formatter produces. First takes the opening line, which
        // holds the underlined word.
        var line = surface.Layout.Pages[0].Lines.Select(l => l.Line).OfType<AvaloniaLine>().First();
        var (pixels, width) = MainWindow.QuotationFromLine(line);
        // The stroke must be over 20 wide and at least 90% drawn; for example, a width of 50 needs
        // 45 pixels.
        Assert.True(width > 20 && pixels >= width * 0.9, $"{pixels} px drawn of {width:0.0}");
    }, CancellationToken.None);

    [Fact]
    public void RegisterAndUnregisterSayTheyAreWindowsSteps()
    {
        // On this platform both verbs refuse with exit 2 and name themselves in the message.
        foreach (var verb in new[] { "--register", "--unregister" })
        {
            var (code, _, error) = ProgramRun.Run(verb);
            Assert.Equal(2, code);
            Assert.Contains(verb + " is a Windows step", error);
        }
    }
}
