/*
 * Splits a process's arguments into a command-line verb with its operands, or a single file to
 * open, plus the global --lang, --layout and --nosplash settings. Parse first strips those
 * settings and any --veloapp- argument, then looks up the remaining arguments in the Verbs table
 * through Find. A verb found anywhere in that list yields a ParsedCommandLine whose VerbArgs start
 * with the verb name; otherwise the first argument not starting with -- becomes the file. Problems
 * go into Error rather than being thrown, so callers check Error before acting.
 */
namespace TorsaLio.Cli;

using System;
using System.Collections.Generic;
using System.Linq;

public static class CommandLine
{
    /// <summary>
    /// Each entry gives the verb name Find matches exactly, the fewest operands Parse demands, the
    /// usage text shown when fewer are given, and whether the verb runs only on Windows.
    /// </summary>
    public static readonly VerbSpec[] Verbs = new VerbSpec[]
    {
        new("--a11y", 1, "--a11y <file>"),
        new("--dialognames", 0, "--dialognames [all|<tag>] [--list]"),
        new("--fitaudit", 0, "--fitaudit"),
        new("--functions", 1, "--functions <out.json>"),
        new("--keyaudit", 0, "--keyaudit [all|standard|word-fr|word-de|word-es] [--list]"),
        new("--menuparity", 0, "--menuparity [all|<tag>] [--list]"),
        new("--about", 0, "--about"),
        new("--alttext", 1, "--alttext <file> [<out.docx> <descriptions.json>] [--json]"),
        new("--theme", 3, "--theme save <in> <out.dotx> | --theme apply <in> <theme.dotx> <out.docx>"),
        new("--bookpages", 3, "--bookpages <in> <out.docx> <fields.json>"),
        new("--clipboard", 0, "--clipboard"),
        new("--commonmark", 0, "--commonmark [file]"),
        new("--convert", 2, "--convert <in> <out> [--html-in-markdown]"),
        new("--carets", 1, "--carets <in>"),
        new("--convertall", 2, "--convertall <in folder> <out folder> --to <ext> [--recurse] [--report <file>]"),
        new("--coverwrap", 2, "--coverwrap <in> <out.pdf> [--destination kdp|ingram]"
            + " [--paper white|cream|premium|standard|white50|creme50|white70] [--pages N] [--template <pdf>]"
            + " [--ppi N] [--front <image>] [--back <image>] [--wrap <image>]"
            + " [--blurb <text file>] [--spine \"<text>\"] [--ink #rrggbb] [--isbn <digits>]"
            + " [--barcode|--no-barcode] [--background #rrggbb] [--guides] [--pdfx|--no-pdfx] [--icc <profile>]"),
        new("--dictionaries", 0, "--dictionaries [--install <zip>] [--dir <folder>]"),
        new("--dumplayout", 1, "--dumplayout <in> [n]"),
        new("--dumpleaf", 2, "--dumpleaf <in> <leaf> [--warm]"),
        new("--exportepub", 2, "--exportepub <in> <out.epub> [--cover <image>] [--pictures keep|screen|print|<ppi>] [--store kindle|kobo|google|nook|apple]"),
        new("--exportodt", 2, "--exportodt <in> <out.odt>"),
        new("--exportpdf", 2, "--exportpdf <in> <out.pdf> [--pdf 1.4|1.7|2.0] [--tagged] [--links] [--pdfa 2b|2u|2a] [--pages a-b] [--no-outline] [--outline] [--pictures keep|screen|print|<ppi>] [--pdfx 1a] [--icc <profile>]"),
        new("--exportxps", 2, "--exportxps <in> <out.xps>"),
        new("--preview", 2, "--preview <in> <out.png> [--page N] [--single] [--width px]"),
        new("--fontinfo", 1, "--fontinfo \"Family\" [size] [\"chars\"]"),
        new("--hyphenate", 2, "--hyphenate <tag> <word> [<word>…]"),
        new("--csltest", 2, "--csltest <test-suite humans dir> <locales dir> [filter] [--report <file>]"),
        new("--keys", 0, "--keys [set]"),
        new("--l10n", 0, "--l10n [tag]"),
        new("--license", 1, "--license keygen|make|check ..."),
        new("--pdftags", 1, "--pdftags <file.pdf> [--tree]"),
        new("--punctuation", 1, "--punctuation <file> [tag]"),
        new("--recover", 0, "--recover"),
        new("--register", 0, "--register [exe]", WindowsOnly: true),
        new("--resave", 2, "--resave <in> <out.docx> [find replace]"),
        new("--updatefields", 2, "--updatefields <in> <out.docx>"),
        new("--selftest", 0, "--selftest"),
        new("--setfont", 3, "--setfont <in> <out.docx> \"Family\""),
        new("--setup", 4, "--setup <in> <out.docx> kdp|ingram \"<trim name or WxH>\""
            + " [--bleed] [--largeprint [14|16|18]] [--face <family>|keep] [--plain] [--justified]"
            + " [--endnotes bychapter|sequence] [--paper <name>]"),
        new("--spell", 1, "--spell <file> [tag] [--dict <dir>]"),
        new("--thesaurus", 1, "--thesaurus <word> [tag] [--dict <dir>]"),
        new("--timetyping", 1, "--timetyping <in> [paragraph]"),
        new("--speed", 1, "--speed <in> [--keystrokes N] [--json]"),
        new("--unregister", 0, "--unregister", WindowsOnly: true),
        new("--voices", 0, "--voices [--sapi] [--silent] [--pump] [--sync] [--wav <file>]"),
    };

    /// <summary>
    /// The match is ordinal and case-sensitive, so "--Convert" is not a verb; null when no entry
    /// matches.
    /// </summary>
    public static VerbSpec? Find(string name)
    {
        return Verbs.FirstOrDefault(v => v.Name == name);
    }

    public static ParsedCommandLine Parse(string[] args, bool isWindows)
    {
        string? Lang = null, Layout = null;
        bool NoSplash = false;
        var rest = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "--lang")
            {
                // When --lang, or --layout below, is the last argument, its setting becomes an
                // empty string rather than staying null.
                Lang = i + 1 < args.Length ? args[++i] : "";
            }
            else if (a == "--layout")
            {
                Layout = i + 1 < args.Length ? args[++i] : "";
            }
            else if (a == "--nosplash")
            {
                NoSplash = true;
            }
            else if (!a.StartsWith("--veloapp-", StringComparison.Ordinal))
            {
                // Arguments beginning --veloapp- fall through every branch, so they reach neither
                // the verb search nor the file check.
                rest.Add(a);
            }
        }

        // The verb may stand anywhere, not only first: for ["a.docx", "--a11y"] verbAt is 1 and
        // VerbArgs becomes ["--a11y", "a.docx"].
        int verbAt = rest.FindIndex(a => Find(a) != null);
        if (verbAt >= 0)
        {
            var vspec = Find(rest[verbAt])!;
            var vargs = new List<string> { vspec.Name };
            // The other arguments keep their order after the verb name; only the first verb-named
            // argument is taken as the verb, and any later one stays as an ordinary argument.
            vargs.AddRange(rest.Where((_, i) => i != verbAt));
            // Operands are the arguments after the verb that do not start with --: "--convert a.md
            // b.docx --html-in-markdown" gives ["a.md", "b.docx"], meeting the minimum of 2.
            var vops = vargs.Skip(1).Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();

            string? vErr = null;
            // The Windows-only check is made first, so for those verbs off Windows the operand
            // count is never checked.
            if (vspec.WindowsOnly && !isWindows)
            {
                vErr = vspec.Name + " is a Windows step (the file-type registration Explorer reads); " +
                       "on Linux the desktop entry does this.";
            }
            else if (vops.Count < vspec.MinOperands)
            {
                vErr = "usage: " + vspec.Usage;
            }

            return new ParsedCommandLine
            {
                Verb = vspec.Name,
                Spec = vspec,
                VerbArgs = vargs.ToArray(),
                Operands = vops,
                Lang = Lang,
                Layout = Layout,
                NoSplash = NoSplash,
                Error = vErr,
            };
        }

        // Without a verb, any remaining argument starting with -- is unknown; only the first such
        // one is named in the message.
        string? unknownOption = rest.FirstOrDefault(a => a.StartsWith("--", StringComparison.Ordinal));
        string? error = null;
        if (unknownOption is not null)
        {
            error = "TorsaLio does not know the option '" + unknownOption + "'.";
        }
        // The file is set even when an error was found, and arguments after the first non-option
        // one are ignored.
        string? file = rest.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal));
        return new ParsedCommandLine { File = file, Lang = Lang, Layout = Layout, NoSplash = NoSplash, Error = error };
    }
}
