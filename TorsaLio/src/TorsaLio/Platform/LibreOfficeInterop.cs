using System.Diagnostics;
using TorsaLio.Io;

namespace TorsaLio.Platform;

/// <summary>
/// Converts .doc to and from .docx through an installed LibreOffice, run as
/// <c>soffice --headless --convert-to</c>: the converter on Linux and macOS, and on Windows
/// where Word is not installed.
/// </summary>
public sealed class LibreOfficeInterop : IDocConverter
{
    private readonly string? _program;

    /// <summary>LibreOffice found on this system, or the program given (null when that file is not there).</summary>
    public LibreOfficeInterop(string? program = null) =>
        _program = program is null ? FindProgram() : File.Exists(program) ? program : null;

    public string Name => "LibreOffice";

    public bool IsAvailable => _program is not null;

    /// <summary>
    /// The converter this system offers: Word where Windows has it, LibreOffice otherwise. A
    /// LibreOffice that is not installed answers IsAvailable false, so callers can say so.
    /// </summary>
    public static IDocConverter ForThisSystem()
    {
        var word = new WordInterop();
        if (OperatingSystem.IsWindows() && word.IsAvailable) return word;
        return new LibreOfficeInterop();
    }

    public bool DocToDocx(string docPath, string docxPath) => Convert(docPath, docxPath, "docx:MS Word 2007 XML");

    public bool DocxToDoc(string docxPath, string docPath) => Convert(docxPath, docPath, "doc:MS Word 97");

    /// <summary>
    /// LibreOffice names its output after the input and puts it in --outdir, so it converts into a
    /// folder of its own and the file is then moved to the path asked for. A profile folder of its
    /// own keeps a LibreOffice the person has open from taking the job over (or refusing it).
    /// </summary>
    private bool Convert(string input, string output, string filter)
    {
        if (_program is null || !File.Exists(input)) return false;
        string work = Path.Combine(Path.GetTempPath(), "torsalio-lo-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(work);
            string outDir = Path.Combine(work, "out");
            Directory.CreateDirectory(outDir);
            var info = new ProcessStartInfo(_program)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(work, "profile")).AbsoluteUri);
            info.ArgumentList.Add("--headless");
            info.ArgumentList.Add("--norestore");
            info.ArgumentList.Add("--convert-to");
            info.ArgumentList.Add(filter);
            info.ArgumentList.Add("--outdir");
            info.ArgumentList.Add(outDir);
            info.ArgumentList.Add(Path.GetFullPath(input));
            using var process = Process.Start(info);
            if (process is null) return false;
            // Read both streams while waiting, so a chatty LibreOffice cannot fill a pipe and stall.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // A first start builds the profile, which takes a while; two minutes covers a large file.
            if (!process.WaitForExit(120_000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            string ext = "." + filter.Split(':')[0];
            string produced = Path.Combine(outDir, Path.GetFileNameWithoutExtension(input) + ext);
            if (!File.Exists(produced)) return false;
            string? folder = Path.GetDirectoryName(Path.GetFullPath(output));
            if (folder is not null) Directory.CreateDirectory(folder);
            File.Move(produced, output, overwrite: true);
            return File.Exists(output);
        }
        catch { return false; }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// The conversion end to end against stand-ins for LibreOffice (a script that converts, one that
    /// fails), so the check runs where LibreOffice is not installed; a LibreOffice that is installed
    /// then converts a real document there and back.
    /// </summary>
    internal static (bool Pass, string Note) SelfCheck()
    {
        var how = new List<string>();
        string work = Path.Combine(Path.GetTempPath(), "torsalio-lo-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(work);
            string doc = Path.Combine(work, "old.doc");
            File.WriteAllText(doc, "not really a .doc");
            string wanted = Path.Combine(work, "sub", "new.docx");

            var missing = new LibreOfficeInterop(Path.Combine(work, "no-such-soffice"));
            if (missing.IsAvailable) how.Add("a LibreOffice that is not there says it is available");
            if (missing.DocToDocx(doc, wanted) || File.Exists(wanted)) how.Add("a LibreOffice that is not there converted");

            if (OperatingSystem.IsWindows())
                return how.Count == 0 ? (true, "not installed gives nothing; the stand-in scripts need a Unix shell, so the rest is not tried on Windows") : (false, string.Join("; ", how));

            // The stand-in records its arguments and writes the output LibreOffice would, named
            // after the input in --outdir.
            string args = Path.Combine(work, "args.txt");
            string good = Script(work, "soffice-good", "printf '%s\\n' \"$@\" > '" + args + "'\n" +
                "out=''; prev=''; last=''\nfor a in \"$@\"; do [ \"$prev\" = --outdir ] && out=\"$a\"; prev=\"$a\"; last=\"$a\"; done\n" +
                "stem=$(basename \"$last\"); stem=${stem%.*}\nprintf converted > \"$out/$stem.docx\"\n");
            var converter = new LibreOfficeInterop(good);
            bool done = converter.DocToDocx(doc, wanted);
            string[] given = File.Exists(args) ? File.ReadAllLines(args) : Array.Empty<string>();
            if (!done || !File.Exists(wanted) || File.ReadAllText(wanted) != "converted") how.Add("the converted file did not arrive where it was wanted");
            if (!given.Contains("--headless")) how.Add("LibreOffice was not started headless");
            if (!given.Any(g => g.StartsWith("-env:UserInstallation=file:", StringComparison.Ordinal))) how.Add("LibreOffice was not given a profile of its own");
            if (!given.Contains("docx:MS Word 2007 XML")) how.Add("the filter asked for was " + string.Join(" ", given));

            string failed = Path.Combine(work, "failed.docx");
            var failing = new LibreOfficeInterop(Script(work, "soffice-bad", "exit 1\n"));
            if (failing.DocToDocx(doc, failed) || File.Exists(failed)) how.Add("a failed conversion gave a file");

            string real = "LibreOffice is not installed here";
            var installed = new LibreOfficeInterop();
            if (installed.IsAvailable)
            {
                // A real round trip: a small .docx to .doc and back, read by the own reader.
                string source = Path.Combine(work, "source.docx");
                var sample = TorsaLio.Model.Document.CreateEmpty();
                sample.Paragraphs[0].InsertText(0, "Converted by LibreOffice.", null);
                FileFormats.Save(sample, source);
                string old = Path.Combine(work, "roundtrip.doc"), back = Path.Combine(work, "roundtrip.docx");
                bool there = installed.DocxToDoc(source, old) && installed.DocToDocx(old, back);
                string text = there ? FileFormats.Load(back).PlainText() : "";
                real = there && text.Contains("Converted by LibreOffice.") ? "an installed LibreOffice converted a document to .doc and back"
                    : "the installed LibreOffice did not convert";
                if (!real.StartsWith("an installed", StringComparison.Ordinal)) how.Add(real);
            }
            return how.Count == 0
                ? (true, "headless with its own profile, the result moved to where it was wanted; not installed or failing gives nothing; " + real)
                : (false, string.Join("; ", how));
        }
        catch (Exception e) { return (false, e.GetType().Name + ": " + e.Message); }
        finally { try { Directory.Delete(work, recursive: true); } catch { } }
    }

    /// <summary>A shell script standing in for a program, for the self-checks here and in CupsPrinter.</summary>
    internal static string Script(string folder, string name, string body)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>LibreOffice's program: on the PATH (soffice or libreoffice), or where its installer puts it.</summary>
    private static string? FindProgram()
    {
        string[] names = OperatingSystem.IsWindows() ? new[] { "soffice.exe" } : new[] { "soffice", "libreoffice" };
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (string name in names)
            {
                string candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
        var known = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (!string.IsNullOrEmpty(root)) known.Add(Path.Combine(root, "LibreOffice", "program", "soffice.exe"));
        }
        else if (OperatingSystem.IsMacOS())
            known.Add("/Applications/LibreOffice.app/Contents/MacOS/soffice");
        else
            known.AddRange(new[] { "/usr/lib/libreoffice/program/soffice", "/opt/libreoffice/program/soffice", "/snap/bin/libreoffice" });
        return known.FirstOrDefault(File.Exists);
    }
}
