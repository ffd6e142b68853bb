using System.Diagnostics;

namespace TorsaLio.UI;

/// <summary>Hand an address (a web link) to the desktop to open on Linux, through the desktop's own opener: <c>gio open</c>, then <c>xdg-open</c>.</summary>
internal static class SystemOpen
{
    /// <summary>The test harness's hand on the exit status — an opener is run through <see cref="RunForAudit"/>, not started.</summary>
    internal static Func<string, string?, int?>? RunForAudit;

    const int WaitMs = 4000;   // enough to learn whether it refused; an opener that started a viewer is not waited for

    /// <summary>On Linux, hand the address to the desktop's opener and report whether it could: <c>false</c> when the opener refused, <c>true</c> when
    /// it accepted or is still running, <c>null</c> when nothing was asked (not Linux, or no opener could be started).</summary>
    internal static async Task<bool?> LinuxAsync(string address)
    {
        // With a harness set, the openers are asked on any system.
        if (RunForAudit == null && (!OperatingSystem.IsLinux() || OperatingSystem.IsAndroid())) return null;
        foreach (var (program, verb) in Openers)          // gio open first, then xdg-open
        {
            // The harness is given the program and the address, not the verb.
            int? status = RunForAudit != null ? RunForAudit(program, address) : await RunAsync(program, verb, address);
            // A null status means the opener could not be run, and the next one is asked. Any exit
            // status decides: 0 accepted, anything else refused.
            if (status != null) return status == 0;       // the first opener that runs decides
        }
        return null;
    }

    static async Task<int?> RunAsync(string program, string? verb, string address)
    {
        Process? p;
        try
        {
            // Without the shell, ArgumentList hands the address over as a single argument. Output
            // is redirected so the opener's messages do not reach this program's console.
            var si = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            if (verb != null) si.ArgumentList.Add(verb);
            si.ArgumentList.Add(address);
            p = Process.Start(si);
        }
        catch { return null; }   // no such program: the next one is asked
        if (p == null) return null;
        try
        {
            // The pipes are read so an opener that writes a lot does not block on a full pipe.
            _ = p.StandardOutput.ReadToEndAsync();   // drained, not waited for
            _ = p.StandardError.ReadToEndAsync();
            var ended = p.WaitForExitAsync();
            // After 4000 ms the opener is neither waited for nor killed, and counts as accepted.
            if (await Task.WhenAny(ended, Task.Delay(WaitMs)) != ended) return 0;   // still running: taken as accepted
            return p.ExitCode;
        }
        catch { return null; }
        finally { try { p.Dispose(); } catch { } }
    }

    /// <summary>The desktop's openers, asked in turn: <c>gio open</c>, then <c>xdg-open</c>.</summary>
    static readonly (string Program, string? Verb)[] Openers = { ("gio", "open"), ("xdg-open", null) };
}
