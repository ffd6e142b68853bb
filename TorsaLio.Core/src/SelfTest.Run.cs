using System.Text;
using TorsaLio.Editing;
using TorsaLio.Io.Epub;
using TorsaLio.Io.Pdf;
using TorsaLio.Io.Rtf;
using TorsaLio.Layout;
using TorsaLio.Model;

namespace TorsaLio;

public static partial class SelfTest
{
    /// <summary>
    /// Runs the built-in checks over the synthesised corpus, then the host's own
    /// (<see cref="HostChecks"/>), on the given line formatter. Each check is one line of the
    /// summary; a check that throws fails with the exception, and the run goes on. Not named
    /// Run: a member of that name would hide the model's Run type in every part of this class.
    /// </summary>
    public static (int Passed, int Failed, string Summary) RunChecks(ILineFormatter fmt)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "torsalio-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        var h = new Harness { log = new StringBuilder(), fmt = fmt, book = MakeBook(), pag = new Paginator(fmt), tmp = tmp };

        void Step(string name, Action body)
        {
            try { body(); }
            catch (Exception e) { h.Check(name, false, e.GetType().Name + ": " + e.Message); }
        }

        Step("the synthesised book", () =>
        {
            var layout = h.pag.Layout(h.book);
            int openings = layout.Pages.Count(h.OpensChapter);
            h.Check("the synthesised book lays out over several pages, each chapter opening one",
                layout.Pages.Count > 3 && openings >= 3, $"{layout.Pages.Count} pages, {openings} chapter openings");

            var back = h.RoundTrip(h.book, "book.docx");
            h.Check("a .docx written and read back keeps every paragraph's text",
                TextsOf(back) == TextsOf(h.book), $"{back.Paragraphs.Count} of {h.book.Paragraphs.Count} paragraphs");

            var pdf = Path.Combine(tmp, "book.pdf");
            WriteTestPdf(layout, pdf);
            h.Check("an accessible PDF of the book carries a structure tree", Tagged(pdf), pdf);
            var (_, words, note) = Measure(pdf);
            h.Check("the words of the book's PDF read back", words > 1000, $"{words} words {note}");

            var rtf = RtfWriter.Rtf(h.book);
            var rtfBack = RtfReader.Parse(rtf);
            h.Check("the book's RTF has balanced groups and reads back with its headings",
                Balanced(rtf) && OutlineOf(rtfBack) == OutlineOf(h.book), OutlineOf(rtfBack));

            var epub = Path.Combine(tmp, "book.epub");
            EpubWriter.Write(h.book, epub);
            h.Check("the book's EPUB holds its container and package",
                hasEntry(epub, "META-INF/container.xml") && hasEntry(epub, "mimetype"), epub);
        });

        Step("list numbering parts", () => RunListParts(h.Check, tmp));

        Step("list labels", () =>
        {
            var labels = Labels(ListDocument(NumberFormat.LowerRoman, "%1."));
            h.Check("a lower-roman list is labelled i. ii. iii.", labels == "i. ii. iii.", labels);
        });

        Step("keep with next", () =>
        {
            // Filler counts around a page's capacity put the chained heading at every place near
            // the page end; it must always land on the page of the line it keeps with.
            var split = new List<int>();
            for (int n = 20; n <= 60; n++)
            {
                var a = new KeepTogetherLayout { cl = h.pag.Layout(KeepChainDocument(n)) };
                if (PageOf(n, ref a) != PageOf(n + 2, ref a)) split.Add(n);
            }
            h.Check("a chain of keep-with-next paragraphs stays on the page of the paragraph it keeps with",
                split.Count == 0, split.Count == 0 ? null : "split after " + string.Join(",", split) + " filler lines");
        });

        Step("continuous section break", () =>
        {
            var ed = EditorWithContinuousBreak(out var d);
            // A break's kind is the start of the section after it, as in Word.
            h.Check("a continuous section break splits the paragraph at the caret and starts the next section on the same page",
                d.Paragraphs.Count == 3 && d.Paragraphs[0].SectionEnd is not null && d.FinalSection.Start == SectionStart.Continuous,
                TextsOf(d) + " " + d.FinalSection.Start);
        });

        foreach (var (name, check) in HostChecks)
        {
            Step(name, () =>
            {
                var (pass, detail) = check();
                h.Check(name, pass, detail);
            });
        }

        try { Directory.Delete(tmp, true); } catch (IOException) { /* a reader still holds a file; the temp folder is swept later */ }
        return (h.pass, h.fail, h.log.ToString().TrimEnd());
    }
}
