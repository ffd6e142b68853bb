using System.Diagnostics;
using Xunit;

namespace TorsaLio.Tests;

/// <summary>Runs the built program as a reader starts it, its settings in a folder of the tests' own.</summary>
public static class ProgramRun
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("torsalio-program-").FullName;

    public static (int Code, string Out, string Err) Run(params string[] args) => RunIn(Dir, args);

    /// <summary>As <see cref="Run"/>, with the settings (and so the trial's days) in another folder.</summary>
    public static (int Code, string Out, string Err) RunIn(string prefs, params string[] args)
    {
        // The program's own launcher, so the children it starts (the audits) find it as well.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TorsaLio"))
            { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["TORSALIO_PREFS"] = prefs;
        start.Environment["TORSALIO_HEADLESS"] = "1";
        using var p = Process.Start(start)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(120_000), "the program did not finish");
        return (p.ExitCode, output.Result, error.Result);
    }
}
