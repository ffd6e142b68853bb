using System.Diagnostics;

namespace TorsaLio.Platform;

/// <summary>
/// Printing on Linux and macOS through the system's print service, CUPS, by its own commands:
/// <c>lpstat</c> names the printers and the default one, <c>lp</c> takes the job (the print PDF,
/// its copies and leaves). A refusal comes back in the service's own words.
/// </summary>
public static class CupsPrinter
{
    /// <summary>The commands run; the self-check points them at stand-ins.</summary>
    internal static string LpstatProgram = "lpstat";
    internal static string LpProgram = "lp";

    /// <summary>The print queues CUPS offers; none where there is no print service or no printer.</summary>
    public static IReadOnlyList<string> Printers()
    {
        var (code, output, _) = Run(LpstatProgram, "-e");
        var names = code == 0
            ? output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : new List<string>();
        if (names.Count == 0)
        {
            // An older CUPS without -e lists "printer NAME is idle." lines instead.
            var (pcode, plain, _) = Run(LpstatProgram, "-p");
            if (pcode == 0)
                names = plain.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => l.StartsWith("printer ", StringComparison.Ordinal))
                    .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "")
                    .Where(n => n.Length > 0).ToList();
        }
        return names.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>The system's default queue, or null where none is set.</summary>
    public static string? DefaultPrinter()
    {
        var (code, output, _) = Run(LpstatProgram, "-d");
        if (code != 0) return null;
        // "system default destination: NAME", or "no system default destination".
        int colon = output.IndexOf(':');
        if (colon < 0 || output.StartsWith("no ", StringComparison.OrdinalIgnoreCase)) return null;
        string name = output[(colon + 1)..].Trim();
        return name.Length > 0 ? name : null;
    }

    /// <summary>
    /// Hands the print PDF to the job's queue: its copies, collated or not, and its leaves unless the
    /// job is the whole document of <paramref name="pages"/> leaves. Returns whether CUPS took it,
    /// and what it said.
    /// </summary>
    public static (bool Ok, string Diagnostic) Print(string pdfPath, WindowsPrinter.Job job, int pages)
    {
        var args = new List<string> { "-d", job.Printer, "-n", Math.Max(1, job.Copies).ToString(System.Globalization.CultureInfo.InvariantCulture) };
        if (job.FromPage > 1 || job.ToPage < pages)
            args.AddRange(new[] { "-P", $"{job.FromPage}-{job.ToPage}" });
        if (job.Copies > 1) args.AddRange(new[] { "-o", job.Collate ? "collate=true" : "collate=false" });
        args.AddRange(new[] { "-t", Path.GetFileNameWithoutExtension(pdfPath), "--", pdfPath });
        var (code, output, error) = Run(LpProgram, args.ToArray());
        if (code == 0) return (true, output.Trim());
        string said = (error.Trim().Length > 0 ? error : output).Trim();
        return (false, said.Length > 0 ? said : TorsaLio.L10n.L.T("The print service is not available on this computer."));
    }

    /// <summary>Runs a command; exit code -1 where it cannot be started at all.</summary>
    private static (int Code, string Output, string Error) Run(string program, params string[] args)
    {
        try
        {
            var info = new ProcessStartInfo(program)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (string a in args) info.ArgumentList.Add(a);
            // The C locale keeps lpstat's lines in the English form they are read in.
            info.Environment["LC_ALL"] = "C";
            using var process = Process.Start(info);
            if (process is null) return (-1, "", "");
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(30_000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return (-1, "", TorsaLio.L10n.L.T("The print service did not answer."));
            }
            return (process.ExitCode, output.Result, error.Result);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            return (-1, "", e.Message);
        }
    }

    /// <summary>
    /// The print service's commands against stand-ins that answer as CUPS does: the printers and the
    /// default read, a job of some leaves and of the whole document handed over as asked, a refusal
    /// passed on in the service's words, and no print service or no printer offering none.
    /// </summary>
    internal static (bool Pass, string Note) SelfCheck()
    {
        if (OperatingSystem.IsWindows()) return (true, "Windows prints through its own printers; the print service's door is not tried here");
        var how = new List<string>();
        string work = Path.Combine(Path.GetTempPath(), "torsalio-cups-check-" + Guid.NewGuid().ToString("N"));
        string savedStat = LpstatProgram, savedLp = LpProgram;
        try
        {
            Directory.CreateDirectory(work);
            string args = Path.Combine(work, "args.txt");
            LpstatProgram = LibreOfficeInterop.Script(work, "lpstat",
                "case \"$1\" in -e) printf 'Office\\nPDF\\n';; -d) echo 'system default destination: PDF';; *) exit 1;; esac\n");
            LpProgram = LibreOfficeInterop.Script(work, "lp", "printf '%s\\n' \"$@\" > '" + args + "'\necho 'request id is Office-7 (1 file(s))'\n");
            var printers = Printers();
            if (string.Join("|", printers) != "Office|PDF") how.Add("printers read as " + string.Join("|", printers));
            if (DefaultPrinter() != "PDF") how.Add("default read as " + (DefaultPrinter() ?? "none"));

            var (ok, _) = Print("/tmp/book.pdf", new WindowsPrinter.Job("Office", 2, 3, 7, true), 10);
            string given = File.Exists(args) ? string.Join(" ", File.ReadAllLines(args)) : "";
            if (!ok || !given.Contains("-d Office") || !given.Contains("-n 2") || !given.Contains("-P 3-7")
                || !given.Contains("-o collate=true") || !given.EndsWith("/tmp/book.pdf", StringComparison.Ordinal))
                how.Add($"a job of leaves 3 to 7, two copies, went as: {given}");
            (ok, _) = Print("/tmp/book.pdf", new WindowsPrinter.Job("PDF", 1, 1, 10, true), 10);
            given = File.Exists(args) ? string.Join(" ", File.ReadAllLines(args)) : "";
            if (!ok || given.Contains("-P") || !given.Contains("-d PDF")) how.Add($"the whole document went as: {given}");

            LpProgram = LibreOfficeInterop.Script(work, "lp-refuses", "echo 'lp: The printer or class does not exist.' >&2\nexit 1\n");
            var (refused, said) = Print("/tmp/book.pdf", new WindowsPrinter.Job("Gone", 1, 1, 10, true), 10);
            if (refused || !said.Contains("The printer or class does not exist.")) how.Add("a refusal came back as: " + said);

            LpstatProgram = LibreOfficeInterop.Script(work, "lpstat-none", "echo 'lpstat: No destinations added.' >&2\nexit 1\n");
            if (Printers().Count != 0 || DefaultPrinter() is not null) how.Add("a service without printers offered some");

            LpstatProgram = Path.Combine(work, "no-lpstat");
            LpProgram = Path.Combine(work, "no-lp");
            if (Printers().Count != 0 || DefaultPrinter() is not null) how.Add("no print service offered printers");
            if (Print("/tmp/book.pdf", new WindowsPrinter.Job("Office", 1, 1, 1, true), 1).Ok) how.Add("no print service took a job");
        }
        catch (Exception e) { how.Add(e.GetType().Name + ": " + e.Message); }
        finally
        {
            LpstatProgram = savedStat;
            LpProgram = savedLp;
            try { Directory.Delete(work, recursive: true); } catch { }
        }
        return how.Count == 0
            ? (true, "printers and default read, leaves and copies handed over as asked, a refusal in the service's words, none without a service")
            : (false, string.Join("; ", how));
    }
}
