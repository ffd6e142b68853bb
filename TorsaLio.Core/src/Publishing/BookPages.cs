using TorsaLio.L10n;
using TorsaLio.Model;

namespace TorsaLio.Publishing;

/// <summary>The house's standing text for the front and back matter: the copyright page's rights and
/// AI-training clauses, the disclaimers, the printer's key, the press's note and about paragraph, and
/// the collaboration and colophon lines.</summary>
public static class HouseForm
{
    public const string PressName = "Harrow Lane Books";
    public const string PressWebsite = "harrowlanebooks.example";
    public const string Rights = "All rights reserved. No part of this book may be reproduced or transmitted in any form or by any means, electronic or mechanical, including photocopying, recording, or by any information storage and retrieval system, without written permission from the publisher, except for brief quotations in a review.";
    public const string AiTraining = "No part of this book may be used to train, fine-tune, or develop any artificial intelligence or machine-learning system, nor may it be reproduced or distributed for that purpose, without the prior written permission of the copyright holder.";
    public const string DisclaimerInformation = "The information in this book is provided on an “as is” basis, for general informational purposes only. Artificial intelligence tools and their features change frequently, and descriptions herein reflect the tools as of the time of writing. The author and publisher make no representations or warranties regarding the accuracy or completeness of the contents and disclaim any liability arising from the use of the information contained herein.";
    public const string DisclaimerNotAdvice = "The author is not a lawyer or a financial advisor, and nothing in this book is legal or financial advice.";
    public const string DisclaimerFiction = "This is a work of fiction. Names, characters, places, and incidents either are the product of the author's imagination or are used fictitiously, and any resemblance to actual persons, living or dead, events, or locales is entirely coincidental.";
    public const string PrintersKey = "10  9  8  7  6  5  4  3  2  1";
    public const string PressNote = "The press takes its name from the road where an ancestor of the founder, Thomas Whitcombe, fell on the nineteenth of April, 1775 — as family tradition holds, covering another man's escape. The imprint's creed comes from that: help someone get safely down the road ahead.";
    public const string PressAbout = "Harrow Lane Books publishes books about using new tools with judgment intact.";

    /// <summary>
    /// A null or whitespace-only publisher never matches, since the press's name is not empty; the
    /// match ignores case and surrounding spaces.
    /// </summary>
    public static bool IsThePress(string? publisher) =>
        (publisher ?? "").Trim().Equals(PressName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The collaboration line for the copyright page.</summary>
    public static string Collaboration(string assistant, string maker, string makerLegal) =>
        $"Written in collaboration with {assistant}, an AI assistant made by {maker}. {assistant} and {maker} are trademarks of {makerLegal}, used editorially. Other product and company names mentioned herein are the trademarks of their respective owners. This book is an independent work and is not authored, endorsed by, or affiliated with {maker} or any other company referenced within.";

    /// <summary>
    /// The headings' face is named only when it is given and differs from the body's, ignoring
    /// case; a null, empty or same face gives the one-face sentence.
    /// </summary>
    public static string Colophon(string body, string? headings) =>
        headings is { Length: > 0 } && !headings.Equals(body, StringComparison.OrdinalIgnoreCase)
            ? $"This book was set in {body}, with headings in {headings}."
            : $"This book was set in {body}.";
}

/// <summary>The book's own pages at the head and foot of the manuscript, each starting a new leaf: the
/// front matter, closed by a page break, and the back matter after the text.</summary>
public static class BookPages
{
    /// <summary>Whether the book is a pocket paperback, which sets its display type and fine print
    /// smaller.</summary>
    public static bool IsPocket(Document doc) => doc.FinalSection.PageWidth / 72 < 5.5; // a pocket paperback's leaf is under five and a half inches

    /// <summary>The pages the writer's options ask to be added, in two runs the caller places: the front
    /// matter (half title, title page, copyright page, dedication, epigraphs, acknowledgments, each on a
    /// leaf of its own), and the back matter (the About pages, then "also by", then the closing note).
    /// A page's first paragraph gets a page break before it, so nothing else falls in.</summary>
    public static (List<Paragraph> Front, List<Paragraph> Back) Build(Document doc, BookPagesOptions o)
    {
        // This first list is never added to frontPages, so every section must call NewFront before
        // adding, or its paragraphs are lost.
        var front = new List<Paragraph>(); // the current page of the front matter
        var frontPages = new List<List<Paragraph>>(); // the pages of the front matter
        var back = new List<Paragraph>(); // the current page of the back matter
        var backPages = new List<List<Paragraph>>(); // the pages of the back matter
        void NewFront() { front = []; frontPages.Add(front); }

        // the page break that closes the front matter
        Paragraph Break() => new() { Runs = { Run.PageBreakRun() } };

        // a text's lines, trimmed, without the blank ones
        IEnumerable<string> Lines(string text) =>
            text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

        // Every size below derives from this body size: with 11 pt, the display is 11 × 10/3 =
        // 36.67, rounded to the half point, so 36.5 (pocket: 19.8, so 20), and the subtitle is 11
        // × 1.17 = 12.87, so 13.
        double size = LargePrint.BodySize(doc);
        bool pocket = IsPocket(doc);
        double H = doc.FinalSection.PageHeight, top = doc.FinalSection.MarginTop;
        // the title's display type and the subtitle's size, both smaller in a pocket paperback
        double display = Math.Round((pocket ? size * 1.8 : size * 10 / 3.0) * 2) / 2;
        double subtitle = pocket ? size : Math.Round(size * 1.17 * 2) / 2;
        // With 11 pt body, the fine print is 8 pt, or 10 pt in a pocket paperback.
        double smallSize = pocket ? size - 1 : size - 3; // fine print (copyright, note, credits)
        string? holder = o.Holder.Length > 0 ? o.Holder : o.Author;
        // Trimmed once here, so a publisher of only spaces counts as none everywhere below.
        string pub = o.Publisher.Trim();
        // This one check also decides the back matter's headings and whether the colophon names a
        // heading face.
        bool hasHeading1 = doc.Styles.Contains("Heading1"); // a "Heading1"-styled heading, where the draft has one
        // a page's opening type sits lower on the leaf: its top at this fraction of the page height
        double Raise(double fraction, double size) => Math.Max(0, fraction * H - top - size * 0.9);

        // a back-matter page: its heading (the manuscript's own Heading1 where it has one) and its
        // paragraphs, a list set closer
        void AddBack(string heading, IEnumerable<string> paragraphs, bool list = false)
        {
            // Each back page starts with its heading, so page[0] always exists when the pages are
            // assembled.
            back = [];
            backPages.Add(back);
            back.Add(hasHeading1
                ? new Paragraph(heading, "Heading1")
                : Text(heading, size + 3, bold: true, after: 1.5 * size));
            foreach (var p in paragraphs)
                back.Add(Text(p, size, after: list ? 0.25 * size : 0.5 * size));
        }

        // 0. the half title: the title alone
        if (o.HalfTitle && o.Title.Length > 0)
        {
            NewFront();
            // The half title's type is 60% of the display, rounded to the half point: 36.5 gives
            // 21.9, so 22. Raise sets its top at 40% of the page height, less the top margin and
            // 0.9 of the type size, and never goes below zero: for a 648 pt leaf with a 54 pt
            // margin and 22 pt type, 259.2 − 54 − 19.8 = 185.4.
            front.Add(Text(o.Title, Math.Round(display * 0.6 * 2) / 2, bold: true, align: Alignment.Center, before: Raise(0.4, display * 0.6)));
        }

        // 1. the title page: the title, the subtitle, the author, a line of the writer's own and the
        // publisher's name
        if (o.TitlePage)
        {
            // The title page is built even without a title, so it always has a first paragraph to
            // carry its page break.
            NewFront();
            front.Add(Text(o.Title, display, bold: true, align: Alignment.Center, before: Raise(0.4, display)));
            if (o.Subtitle.Length > 0)
                front.Add(Text(o.Subtitle, subtitle, italic: true, align: Alignment.Center, before: pocket ? 1.5 * size : 7.8 * size));
            if (o.Author.Length > 0)
                front.Add(Text(o.Author, size, align: Alignment.Center, before: pocket ? 4.0 * size : 5.5 * size));
            if (o.TitlePageLine.Length > 0)
                front.Add(Text(o.TitlePageLine, size, align: Alignment.Center, before: 0.8 * size));
            if (pub.Length > 0)
                front.Add(Text(pub, size, align: Alignment.Center, before: 0.8 * size)); // beneath the byline
        }

        // 2. the copyright page: each line its own paragraph
        if (o.CopyrightPage)
        {
            NewFront();
            // boilerplate lines sit flush left in a small block (with no first-line indent, and close
            // spacing)
            double gap = Math.Round(smallSize * 0.6);
            // The gap is 60% of the fine-print size, rounded to a whole point (8 pt gives 5).
            // Math.Round sends halves to even, so 7.5 pt gives 4.
            void Boiler(string text, bool bold = false, bool italic = false) =>
                front.Add(Text(text, smallSize, bold: bold, italic: italic, align: Alignment.Left, after: gap));
            // a title with a subtitle repeats with the colon, as it is printed
            if (o.Title.Length > 0)
                Boiler(o.Subtitle.Length > 0 ? $"{o.Title}: {o.Subtitle}" : o.Title, bold: true);
            Boiler($"Copyright © {o.Year} by {holder}");
            bool hasPublisher = pub.Length > 0;
            // The calls below run in the order the lines are printed; moving one moves it on the
            // page.
            Boiler(HouseForm.Rights);
            if (o.AiTrainingClause) Boiler(HouseForm.AiTraining);
            // The place is printed only after a publisher; a place without a publisher is dropped.
            if (hasPublisher) Boiler($"Published by {pub}" + (o.Place.Length > 0 ? $" ∙ {o.Place}" : ""));
            if (o.Website.Length > 0) Boiler(o.Website);
            // the ISBNs, one per format
            if (o.IsbnPaperback.Length > 0) Boiler($"ISBN (paperback): {o.IsbnPaperback}");
            if (o.IsbnHardcover.Length > 0) Boiler($"ISBN (hardcover): {o.IsbnHardcover}");
            if (o.IsbnEbook.Length > 0) Boiler($"ISBN (ebook): {o.IsbnEbook}");
            if (o.IsbnLargePrint.Length > 0) Boiler($"ISBN (large print): {o.IsbnLargePrint}");
            if (o.Lccn.Length > 0) Boiler($"Library of Congress Control Number: {o.Lccn}");
            if (o.Edition.Length > 0) Boiler($"{o.Edition}, {o.Year}");
            if (o.AiNote == AiNoteKind.Collaboration)
                Boiler(HouseForm.Collaboration(o.AiAssistant, o.AiMaker, o.AiMakerLegal));
            // Any disclaimer kind not listed here adds no line.
            switch (o.Disclaimer)
            {
                case DisclaimerKind.Information: Boiler(HouseForm.DisclaimerInformation); break;
                case DisclaimerKind.NotAdvice: Boiler(HouseForm.DisclaimerNotAdvice); break;
                case DisclaimerKind.Fiction: Boiler(HouseForm.DisclaimerFiction); break;
            }
            if (o.PrintedIn.Length > 0) Boiler(o.PrintedIn);
            if (o.PrintersKey) Boiler(HouseForm.PrintersKey);
            if (o.PublisherNote.Length > 0) Boiler(o.PublisherNote, italic: true);
            if (o.Credits.Length > 0) Boiler(o.Credits);
            if (o.Colophon)
            {
                // the body's face, and the headings' where the document has a Heading1 style
                string body = LargePrint.BodyFace(doc);
                // The heading face is the Heading1 style's resolved face; Colophon leaves it out
                // when it matches the body face.
                string? headings = hasHeading1 ? doc.Styles.ResolveRun("Heading1").FontFamily : null;
                Boiler(HouseForm.Colophon(body, headings), italic: true);
            }
        }

        // 3. the dedication: a heading, the lines, and the signature and date set to the right
        if (o.Dedication.Length > 0 || o.DedicationHeading.Length > 0)
        {
            // A heading alone is enough to make a dedication page.
            NewFront();
            if (o.DedicationHeading.Length > 0)
                front.Add(Text(o.DedicationHeading, size + 2, bold: true, italic: true, align: Alignment.Center, after: 1.5 * size));
            var dedLines = Lines(o.Dedication).ToList();
            // the opening stanza (or, with no blank line to close it, the first two lines) is set in
            // italics, with a full line's space after it
            int dedStanza = o.Dedication.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).TakeWhile(l => l.Length > 0).Count();
            // A dedication that opens with a blank line has no italic stanza (dedStanza is 0).
            // "A\nB\n\nC" gives dedStanza 2 of 3 lines, so two italics. "A\nB\nC" has no closing
            // blank line, so min(2, 3) = 2. A single line gives 1.
            int dedBreak = dedStanza < dedLines.Count ? dedStanza : Math.Min(2, dedLines.Count);
            for (int k = 0; k < dedLines.Count; k++)
                front.Add(Text(dedLines[k], size, italic: k < dedBreak, after: k == dedBreak - 1 ? size : 0.5 * size));
            if (o.DedicationSignature.Length > 0)
                front.Add(Text(o.DedicationSignature, size + 4, italic: true, align: Alignment.Right, before: 2 * size));
            if (o.DedicationDate.Length > 0)
                front.Add(Text(o.DedicationDate, size, align: Alignment.Right, before: 0.5 * size));
            // a dedication of only blank lines, with nothing else set, adds no page
            if (front.Count == 0) frontPages.Remove(front);
        }

        // the epigraphs, each with its attribution beneath
        if (o.Epigraph1.Length > 0 || o.Epigraph2.Length > 0)
        {
            NewFront();
            var eps = new[] { (o.Epigraph1, o.Epigraph1By), (o.Epigraph2, o.Epigraph2By) };
            bool first = true;
            foreach (var (text, by) in eps)
                if (text.Length > 0)
                {
                    // Whichever epigraph comes first is raised to 35% of the page height, even
                    // when only the second is set; a following one sits three lines lower.
                    front.Add(Text(text, size + 2, italic: true, align: Alignment.Center,
                        before: first ? Raise(0.35, size + 2) : 3.0 * size));
                    // The attribution is set 1.5 pt under the body size, after an em dash.
                    if (by.Length > 0) front.Add(Text($"— {by}", size - 1.5, align: Alignment.Center, before: 0.8 * size));
                    first = false;
                }
        }

        // 4. an acknowledgments page: the writer's own words under the draft's own heading
        if (o.Acknowledgments.Length > 0)
        {
            NewFront();
            // the heading above the acknowledgments, set a little heavier than body
            front.Add(Text(o.AcknowledgmentsHeading, size + 3, bold: true, after: 1.5 * size));
            foreach (var line in Lines(o.Acknowledgments))
                front.Add(Text(line, size, after: 0.5 * size));
        }

        // 5. "About the author": the bio
        if (o.AboutAuthor.Length > 0)
            AddBack(o.AboutAuthorHeading, Lines(o.AboutAuthor));

        // 6. "About the publisher": the imprint's paragraph, and its site on its own line beneath
        if (o.AboutPublisher.Length > 0)
        {
            var pubp = Lines(o.AboutPublisher).ToList();
            // The website becomes its own paragraph, the last on the page.
            if (o.Website.Length > 0) pubp.Add(o.Website);
            AddBack(o.AboutPublisherHeading.Length > 0 ? o.AboutPublisherHeading : $"About {(pub.Length > 0 ? pub : "the publisher")}", pubp);
        }

        // 7. "Also by", or "Also from the publisher" where the book has a publisher
        if (o.AlsoBy.Length > 0)
            AddBack(o.AlsoByHeading.Length > 0 ? o.AlsoByHeading : (pub.Length > 0 ? $"Also from {pub}" : $"Also by {o.Author}"), Lines(o.AlsoBy), list: true);

        // 8. a closing note to the reader (optional), last of the back matter
        if (o.Closing.Length > 0)
            AddBack(o.ClosingHeading.Length > 0 ? o.ClosingHeading : "If this was useful", Lines(o.Closing));

        // assemble, each page after the first starting a new leaf, and the front matter closed by a
        // page break
        var frontOut = new List<Paragraph>();
        // The first front page opens the manuscript at position 0, so it takes no break; each
        // later page starts a new leaf.
        for (int f = 0; f < frontPages.Count; f++)
        {
            if (f > 0) frontPages[f][0].Format.PageBreakBefore = true;
            frontOut.AddRange(frontPages[f]);
        }
        // This closing break is a break run, not PageBreakBefore, so the text after the front
        // matter starts on a new leaf.
        if (frontOut.Count > 0) frontOut.Add(Break());

        var backOut = new List<Paragraph>();
        // Every back page takes a break, the first too, so the back matter never shares a leaf
        // with the text's end.
        foreach (var page in backPages) { page[0].Format.PageBreakBefore = true; backOut.AddRange(page); }
        return (frontOut, backOut);
    }

    /// <summary>A paragraph of the matter: its runs sized and weighted, its alignment and spacing set,
    /// with no first-line indent and single line spacing.</summary>
    internal static Paragraph Text(string text, double? size = null, bool bold = false, bool italic = false,
        Alignment? align = null, double before = 0, double after = 0, string? styleId = null)
    {
        var p = new Paragraph(text, styleId ?? "Normal");
        foreach (var r in p.Runs)
        {
            if (size.HasValue) r.Format.FontSize = size.Value;
            if (bold) r.Format.Bold = true;
            if (italic) r.Format.Italic = true;
        }
        if (size.HasValue) p.MarkFormat.FontSize = size.Value;
        if (align.HasValue) p.Format.Alignment = align.Value;
        // Spacing, indent and line spacing are always set, overriding whatever the style ("Normal"
        // by default) carries.
        p.Format.SpaceBefore = before;
        p.Format.SpaceAfter = after;
        p.Format.FirstLineIndent = 0;
        p.Format.LineSpacingRule = LineSpacingRule.Multiple;
        p.Format.LineSpacing = 1;
        return p;
    }

    /// <summary>Build the front and back matter and insert it: the front at the head of the manuscript,
    /// the back at its foot. Each matter's pages start on their own leaves. Returns a one-line report.
    /// </summary>
    public static string Apply(Document doc, BookPagesOptions o)
    {
        var (front, back) = Build(doc, o);
        // The front matter is inserted before the manuscript's first paragraph and the back matter
        // after its last.
        doc.Paragraphs.InsertRange(0, front);
        doc.Paragraphs.AddRange(back);
        doc.TouchFormat(); // the document's own formatting visibly changed: everything re-fits
        foreach (var r in doc.AllParagraphs()) r.Touch();
        int nf = front.Count(p => p.Format.PageBreakBefore == true) + (front.Count > 0 ? 1 : 0), nb = back.Count(p => p.Format.PageBreakBefore == true);
        return L.T("Front matter: {0} pages; back matter: {1} pages.", nf, nb);
    }
}
