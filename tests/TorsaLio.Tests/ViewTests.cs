/*
 * Tests the document view and its layout on Avalonia's headless platform, with text measured and
 * drawn by Skia rather than by the headless stub renderer. Every test is dispatched onto the one
 * shared HeadlessApp.Session, so all of them run on Avalonia's UI thread in a single session for
 * the process. The view tests build a Document, open it in a shown window through Open, then type
 * or hit-test and check the editor's document and pages. The layout tests call Paginator with an
 * AvaloniaLineFormatter directly and compare where lines start or end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using TorsaLio.Io;
using TorsaLio.Io.Docx;
using TorsaLio.Layout;
using TorsaLio.Model;
using TorsaLio.Text;
using TorsaLio.UI;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TorsaLio.Tests.HeadlessApp))]

namespace TorsaLio.Tests;

/// <summary>The app on Avalonia's headless platform, drawing through Skia as the verbs do.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Turning off headless drawing and using Skia means fonts are really measured, which the width
    /// and line-position tests below depend on.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .UseSkia();

    /// <summary>
    /// Created on the first read of Session and then shared by every test class that dispatches
    /// through it.
    /// </summary>
    private static HeadlessUnitTestSession? _session;

    /// <summary>One session for the whole run: Avalonia sets its platform up once a process. The
    /// app's settings go to a folder of the tests' own.</summary>
    public static HeadlessUnitTestSession Session
    {
        get
        {
            if (_session == null)
            {
                // Set before the session starts, so the app's settings go into a fresh temporary
                // folder from the beginning.
                Environment.SetEnvironmentVariable("TORSALIO_PREFS", Directory.CreateTempSubdirectory("torsalio-prefs-").FullName);
                _session = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));
            }
            return _session;
        }
    }
}

[Collection("headless")]
public sealed class ViewTests
{
    /// <summary>
    /// The window is shown first, so the view sits in a visual tree with a 900 by 700 size when the
    /// document is loaded into it.
    /// </summary>
    private static (Window Window, DocumentView View) Open(Document doc)
    {
        var view = new DocumentView();
        var window = new Window { Width = 900, Height = 700, Content = view };
        window.Show();
        view.LoadDocument(doc);
        return (window, view);
    }

    [Fact]
    public Task ADocxLoadedIntoTheViewTakesTypedText() => HeadlessApp.Session.Dispatch(() =>
    {
        // The document goes through DocxWriter and back through FileFormats.Load, so typing is
        // tried on what the reader produced and not on the object built here.
        var path = Path.Combine(Directory.CreateTempSubdirectory("torsalio-view-").FullName, "a.docx");
        var doc = Document.CreateEmpty();
        // Clearing drops whatever CreateEmpty starts with, so paragraph 0 is the one added next.
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("harbour lights", "Normal"));
        DocxWriter.Write(doc, path);

        var (window, view) = Open(FileFormats.Load(path));
        view.Focus();
        window.KeyTextInput("Quiet ");

        Assert.Equal("Quiet harbour lights", view.Editor.Document.Paragraphs[0].Text);
        Assert.True(view.Editor.IsDirty);
    }, CancellationToken.None);

    [Fact]
    public Task APointOnThePageFindsTheParagraphDrawnThere() => HeadlessApp.Session.Dispatch(() =>
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        for (int i = 0; i < 3; i++) doc.Paragraphs.Add(new Paragraph($"Paragraph {i}", "Normal"));
        var (_, view) = Open(doc);
        // Forces measure and arrange so PageRect and PositionAt see laid-out pages.
        view.UpdateLayout();

        var page = view.PageRect(0);
        var section = doc.FinalSection;
        // Converts document units to view pixels: a page 612 wide drawn 918 pixels wide gives 1.5,
        // so a left margin of 72 lands 108 pixels from the page edge.
        double scale = page.Width / section.PageWidth;
        // Nudged 1 and 2 pixels inside the text area's top-left corner; the second point lies near
        // the bottom margin, below all three short paragraphs, and must still resolve to the last
        // one.
        var top = view.PositionAt(new Point(page.X + section.MarginLeft * scale + 1, page.Y + section.MarginTop * scale + 2));
        var below = view.PositionAt(new Point(page.X + section.MarginLeft * scale + 1, page.Bottom - section.MarginBottom * scale - 2));

        Assert.Equal(new DocPosition(0, 0), top);
        Assert.Equal(2, below.Paragraph);
    }, CancellationToken.None);

    [Fact]
    public Task AWordTypedWithChangesTrackedIsMarkedAtOnce() => HeadlessApp.Session.Dispatch(() =>
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        doc.Paragraphs.Add(new Paragraph("harbour lights", "Normal"));
        var (window, view) = Open(doc);
        view.Editor.TrackChanges = true;
        view.Focus();
        window.KeyTextInput("Quiet ");

        // Single also checks that the typing made exactly one inserted run.
        var author = view.Editor.Document.Paragraphs[0].Runs.Single(r => r.Revision == RevisionKind.Inserted).RevisionAuthor;
        // No layout call comes between the typing and this check, so the page must already carry a
        // decoration in the author's revision colour.
        Assert.Contains(view.Layout.Pages[0].Decorations, d => d.Color == Paginator.RevisionColor(author));
    }, CancellationToken.None);

    [Fact]
    public Task BoldItalicInAFamilyWithObliqueFacesIsSetBold() => HeadlessApp.Session.Dispatch(() =>
    {
        // DejaVu Sans has oblique faces and no italic one; its italic asked first once set the
        // bold italic that followed in the light oblique face.
        var italic = Document.CreateEmpty().ResolvedRunFormat(new Paragraph(), new RunFormat { FontFamily = "DejaVu Sans", Italic = true }).Resolve();
        var formatter = new AvaloniaLineFormatter();
        double light = formatter.MeasureWidth("Harbour lights", italic);
        double bold = formatter.MeasureWidth("Harbour lights", italic with { Bold = true });

        // For example, a light width of 100 needs a bold width above 105.
        Assert.True(bold > light * 1.05, $"{bold} against {light}");
    }, CancellationToken.None);

    [Fact]
    public Task AHangingParagraphStartsAtTheMarginAndWrapsAtItsIndent() => HeadlessApp.Session.Dispatch(() =>
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        // Twelve copies make the paragraph long enough to wrap onto a second line.
        var p = new Paragraph(string.Join(" ", Enumerable.Repeat("Boats come and go with the tide.", 12)), "Normal");
        (p.Format.LeftIndent, p.Format.FirstLineIndent) = (36, -36);
        doc.Paragraphs.Add(p);

        // Laid out without any view, straight from the paginator.
        var page = new Paginator(new AvaloniaLineFormatter()).Layout(doc).Pages[0];
        Assert.Equal(page.ContentLeft, page.Lines[0].X, 0.5);
        Assert.Equal(page.ContentLeft + 36, page.Lines[1].X, 0.5);
    }, CancellationToken.None);

    [Fact]
    public Task ARightTabInANumberedParagraphEndsAtItsStopAsInAPlainOne() => HeadlessApp.Session.Dispatch(() =>
    {
        var doc = Document.CreateEmpty();
        doc.Paragraphs.Clear();
        foreach (var list in new[] { ListKind.None, ListKind.Number })
        {
            var p = new Paragraph("Harbour\tpage 12", "Normal");
            p.Format.List = list;
            p.Format.Tabs = [new TabStop(340, TabKind.Right, TabLeader.Dot)];
            doc.Paragraphs.Add(p);
        }

        var lines = new Paginator(new AvaloniaLineFormatter()).Layout(doc).Pages[0].Lines;

        // The line's X plus the distance to the paragraph's end gives where its text stops; a
        // right tab at 340 should make both stop at the same place even though the numbered line
        // has its number in front.
        double End(LineBox lb) => lb.X + lb.Line.DistanceFromPara(lb.Paragraph.Length);
        Assert.Equal(End(lines[0]), End(lines[1]), 0.5);
    }, CancellationToken.None);

}
