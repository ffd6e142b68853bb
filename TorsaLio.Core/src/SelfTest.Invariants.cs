using System;
using System.Collections.Generic;
using TorsaLio.Model;
using TorsaLio.Layout;
using TorsaLio.Editing;

namespace TorsaLio;

/// <summary>Deterministic structural checks against editor and document invariants.</summary>
public static partial class SelfTest
{
    /// <summary>Backspaces at the start of a bulleted paragraph that follows a plain paragraph or a list
    /// item and records, per keystroke, whether the paragraphs were joined or what list kind and
    /// indents the second paragraph resolves to.</summary>
    internal static List<string> BackspaceJoinLog(bool aboveIsItem)
    {
        var doc = Document.CreateEmpty();
        // Removes the empty document's default paragraphs so index 1 is always the bulleted
        // paragraph.
        doc.Paragraphs.Clear();
        var above = new Paragraph("Before.");
        // Uses the same indents as the bulleted paragraph below, so both items sit at one level.
        if (aboveIsItem) { above.Format.List = ListKind.Bullet; above.Format.LeftIndent = 36; above.Format.FirstLineIndent = -18; }
        doc.Paragraphs.Add(above);
        doc.Paragraphs.Add(new Paragraph("Some words here.") { Format = { List = ListKind.Bullet, LeftIndent = 36, FirstLineIndent = -18 } });

        var editor = new Editor(doc);
        editor.SetCaret(new DocPosition(1, 0));                 // caret at the start of the bulleted paragraph
        var log = new List<string>();
        // Stops after the first join or after five keystrokes, so an editor that never joins still
        // ends with a five-entry log.
        for (int step = 0; step < 5 && doc.Paragraphs.Count == 2; step++)
        {
            editor.DeleteBackward();
            if (doc.Paragraphs.Count < 2) { log.Add("joined"); break; }
            var r = doc.ResolvedParagraphFormat(doc.Paragraphs[1]).Resolve();
            // "0.#" drops a trailing zero, so 36 and -18 log as "item 36/-18" and 4.5 logs as
            // "4.5".
            log.Add($"{(r.List == ListKind.None ? "plain" : "item")} {r.LeftIndent:0.#}/{r.FirstLineIndent:0.#}");
        }
        return log;
    }

    /// <summary>Recovers the clean display name from a compiler-generated name such as
    /// '&lt;Method&gt;b__0_0', mapping '-ctor' and '-cctor' to '.ctor' and '.cctor'.</summary>
    internal static string? ParseGeneratedName(string generated)
    {
        // One or more leading '<' are accepted, and the name ends at the first '>' or '|'. For
        // example, '<Method>b__0_0' gives 'Method' and '<<Main>$>g__Local|0_0' gives 'Main'. A
        // name without a leading '<' returns null.
        var m = System.Text.RegularExpressions.Regex.Match(generated, @"^<+([^<>|]+)>");
        if (!m.Success) return null;
        return m.Groups[1].Value switch { "-ctor" => ".ctor", "-cctor" => ".cctor", var n => n };
    }

    /// <summary>Builds section properties with a non-letter page size, mirrored margins and the given
    /// section start, page number format and page number restart.</summary>
    internal static SectionProperties MakeSection(SectionStart start, NumberFormat fmt, int? restart) => new()
    {
        PageWidth = 306, PageHeight = 504,                       // non-letter page size
        MarginTop = 43.2, MarginBottom = 43.2, MarginLeft = 50.4, MarginRight = 36,
        MirrorMargins = true,
        Start = start,
        PageNumberFormat = fmt, PageNumberStart = restart,
        HeaderDistance = 21.6, FooterDistance = 21.6,
    };
}
