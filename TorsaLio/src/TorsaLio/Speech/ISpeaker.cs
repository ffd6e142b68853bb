using System.Diagnostics;
using TorsaLio.UI;

namespace TorsaLio.Speech;

/// <summary>
/// A voice that reads text aloud. <see cref="Speak"/> takes the whole text and gives back an id;
/// <see cref="WordSpoken"/>, <see cref="Finished"/> and <see cref="Failed"/> report progress with
/// the id of what they belong to, so reading a page and then asking for another does not leave the
/// first one finishing. Any thread may call in; the events arrive on an arbitrary one and do no
/// UI work themselves.
/// </summary>
internal interface ISpeaker : IDisposable
{
    string Engine { get; }
    IReadOnlyList<string> Voices { get; }
    string Voice { get; set; }
    /// <summary>-10 to 10, 0 normal.</summary>
    int Rate { get; set; }
    bool IsPaused { get; }

    event Action<int, int, int>? WordSpoken;
    event Action<int>? Finished;
    event Action<int, string>? Failed;

    /// <summary>Start reading; returns at once. The id the events will carry is returned.</summary>
    int Speak(string text);
    void Stop();
    void Pause();
    void Resume();

    /// <summary>The language tag of <paramref name="voice"/>, read from its label.</summary>
    public string? LanguageOf(string voice) => VoiceChoice.TagInLabel(voice);
}

/// <summary>Picks the speaker for this system.</summary>
internal static class Speakers
{
    /// <summary>A speaker on this system. <paramref name="silent"/> is passed on to the Windows
    /// speakers.</summary>
    public static ISpeaker? Create(bool silent = false)
    {
        // A speech source set on the app comes before every platform check.
        var platform = App.PlatformSpeech;
        if (platform is not null)
            return new PlatformSpeaker(platform());
        if (OperatingSystem.IsLinux())
            return new SpeechDispatcherSpeaker(null, true);
        if (OperatingSystem.IsMacOS())
            return new MacSaySpeaker();
        // On Windows the newer speech is tried first; SAPI is the fallback when the system is too
        // old, the newer speech fails, or it has no voices.
        return CreateNewer(silent) ?? new WindowsSpeaker(silent);
    }

    /// <summary>The newer Windows speech by itself, or null; without the fallback to SAPI.</summary>
    public static ISpeaker? CreateNewer(bool silent = false)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            return null;
        WinRtSpeaker? speaker = null;
        try
        {
            speaker = new WinRtSpeaker(silent);
            // A speaker with no voices is disposed and null returned, so Create falls back rather
            // than offering an empty choice.
            if (speaker.Voices.Count > 0)
                return speaker;
            speaker.Dispose();
        }
        catch
        {
            // A failing Dispose is swallowed as well; any failure here ends in null.
            try { speaker?.Dispose(); } catch { }
        }
        return null;
    }
}

/// <summary>
/// Talks to macOS's own speech, the system's voices: <c>/usr/bin/say</c>, which is there on every
/// Mac. Where it is missing, the constructor says so.
/// </summary>
/// <remarks>
/// <para>
/// <c>say</c> offers no word timing: no stream, no callback. Rate and voice apply from the next
/// reading, so a change in the middle of one does not apply.
/// </para>
/// <para>
/// <b>Pause/resume on macOS.</b> <c>kill -STOP</c>, then <c>-CONT</c>. Exit 0 is the end of the text.
/// </para>
/// <para>
/// <b>Rate scale.</b> "175 * 2^(r/10)" words per minute, -10..10, slower below normal.
/// </para>
/// </remarks>
internal sealed class MacSaySpeaker : ISpeaker
{
    const string Say = "/usr/bin/say";

    Process? _process;
    string? _textFile;
    int _generation;
    bool _paused;
    readonly object _lock = new();
    readonly List<string> _voices = new();
    // Voice name and the language tag say gives for it (en_US).
    readonly Dictionary<string, string> _languages = new();

    public MacSaySpeaker()
    {
        // Create does not catch this, so on a Mac without say, Create throws.
        if (!File.Exists(Say))
            throw new InvalidOperationException("Read Aloud on a Mac uses the system's say command, and "
                + Say + " is not there.");
        // The list: say -v ?
        try
        {
            using var listing = Process.Start(new ProcessStartInfo(Say)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                CreateNoWindow = true, ArgumentList = { "-v", "?" },
            })!;
            // Output is read to its end before the wait, so a full pipe cannot stall say.
            var output = listing.StandardOutput.ReadToEnd();
            listing.WaitForExit(8000);
            foreach (var (voice, language) in ParseVoicesAndLanguages(output))
            {
                _voices.Add(voice);
                _languages[voice] = language;
            }
        }
        catch
        {
            // An empty choice, which is what the settings page shows anyway.
        }
        // With no voices this is null; Speak then passes no -v and say uses its own voice.
        Voice = _voices.Count > 0 ? _voices[0] : null!;
    }

    /// <summary>The language tag say gave for <paramref name="voice"/>, or null if unknown.</summary>
    public string? LanguageOf(string voice) =>
        _languages.TryGetValue(voice, out var language) ? language : null;

    /// <summary>
    /// The voice names in the lines of say -v ? . Kept apart from the process, which cannot
    /// be run in a test.
    /// </summary>
    internal static IReadOnlyList<string> ParseVoices(string listing) =>
        ParseVoicesAndLanguages(listing).Select(v => v.Voice).ToList();

    /// <summary>
    /// Each voice with its language, from lines like "Eddy (French (Canada))  fr_CA    # Bonjour! ...".
    /// What follows "#" is dropped; the tag is what follows the last double space and holds no
    /// space; the name is what comes before it. A voice listed twice is kept once.
    /// </summary>
    internal static IReadOnlyList<(string Voice, string Language)> ParseVoicesAndLanguages(string listing)
    {
        var found = new List<(string, string)>();
        foreach (var raw in (listing ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // The comment is cut first because its sample sentence may hold double spaces that
            // would move the split. "Eddy (French (Canada))  fr_CA    # Bonjour!" gives voice
            // "Eddy (French (Canada))" and tag "fr_CA".
            var cut = line.IndexOf('#');
            if (cut >= 0)
                line = line.Substring(0, cut);
            // Trailing spaces are trimmed, or the last double space would sit at the end and leave
            // an empty tag.
            line = line.TrimEnd();
            var split = line.LastIndexOf("  ", StringComparison.Ordinal);
            // No double space, or one at the very start, means there is no name, and the line is
            // skipped.
            if (split <= 0)
                continue;
            var voice = line.Substring(0, split).Trim();
            var language = line.Substring(split + 2, line.Length - split - 2).Trim();
            if (voice.Length == 0 || language.Length < 2 || language.Contains(' '))
                continue;
            if (found.Any(v => v.Item1 == voice))
                continue;
            found.Add((voice, language));
        }
        return found;
    }

    /// <summary>
    /// TorsaLio's -10..10 rate as words per minute: 0 (normal) is 175.
    /// </summary>
    internal static int WordsPerMinute(int rate) =>
        (int)Math.Round(175.0 * Math.Pow(2, Math.Clamp(rate, -10, 10) / 10.0));

    // --- ISpeaker ---

    public string Engine => "macOS (the system's voices)";

    public IReadOnlyList<string> Voices => _voices;

    public string Voice { get; set; }

    public int Rate { get; set; }

    /// <summary>
    /// True while say has been stopped with SIGSTOP and not yet signalled off it.
    /// </summary>
    public bool IsPaused { get { lock (_lock) return _paused; } }

    // macOS say writes no timing stream, so WordSpoken never fires.
    public event Action<int, int, int>? WordSpoken { add { } remove { } }
    public event Action<int>? Finished;
    public event Action<int, string>? Failed;

    public int Speak(string text)
    {
        int generation;
        lock (_lock)
        {
            // The old reading ends under the lock before the new id is taken, so its Exited
            // handler no longer finds itself current and reports nothing.
            End();
            generation = ++_generation;
        }
        try
        {
            // The text goes to say through a file of the process's own id and generation,
            // which say's -f mode reads, rather than on the command line.
            var file = Path.Combine(Path.GetTempPath(),
                "torsalio-say-" + Environment.ProcessId + "-" + generation + ".txt");
            File.WriteAllText(file, text ?? "");

            var info = new ProcessStartInfo(Say)
            {
                RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            if (!string.IsNullOrEmpty(Voice)) { info.ArgumentList.Add("-v"); info.ArgumentList.Add(Voice); }
            // Rate 0 passes no -r and leaves say's own speed; otherwise 10 gives 350, 5 gives 247
            // and -10 gives 88 words per minute.
            if (Rate != 0) { info.ArgumentList.Add("-r"); info.ArgumentList.Add(WordsPerMinute(Rate).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            info.ArgumentList.Add("-f"); info.ArgumentList.Add(file);

            // Without EnableRaisingEvents, Exited never fires.
            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.Exited += (_, _) =>
            {
                bool wasCurrent;
                int code = 0;
                string diagnostic = "";
                lock (_lock)
                {
                    // Only the reading that is still current reports; one that was stopped or
                    // replaced cleans up and returns silently.
                    wasCurrent = ReferenceEquals(_process, process);
                    if (wasCurrent) { _process = null; _paused = false; }
                }
                try
                {
                    code = process.ExitCode;
                    diagnostic = process.StandardError.ReadToEnd();
                }
                catch { }
                // Each handler deletes its own file, since End may already have forgotten it.
                try { File.Delete(file); } catch { }
                try { process.Dispose(); } catch { }
                if (!wasCurrent)
                    return;
                if (code == 0) Finished?.Invoke(generation);
                else Failed?.Invoke(generation, diagnostic.Trim().Length > 0
                    ? diagnostic.Trim() : "say ended with code " + code);
            };

            // Stored before Start, so even a reading that exits at once finds itself current.
            lock (_lock)
            {
                _process = process;
                _textFile = file;
                _paused = false;
            }
            process.Start();
        }
        catch (Exception exception)
        {
            // A failed write or start is reported on the calling thread, before Speak returns the
            // id.
            Failed?.Invoke(generation, exception.Message);
        }
        return generation;
    }

    /// <summary>
    /// Callers hold _lock.
    /// </summary>
    void End()
    {
        var process = _process;
        _process = null;
        _paused = false;
        if (process is null)
            return;
        try
        {
            if (!process.HasExited)
                process.Kill();      // stops the reading
        }
        catch { }                    // already gone
        try { if (_textFile is not null) File.Delete(_textFile); } catch { }
        _textFile = null;
    }

    public void Stop()
    {
        lock (_lock) End();
    }

    void Signal(string signal)
    {
        int id;
        lock (_lock)
        {
            // The id is read under the lock; kill runs outside it, so its wait of up to two
            // seconds blocks no other call.
            if (_process is null)
                return;
            try { if (_process.HasExited) return; id = _process.Id; }
            catch { return; }
        }
        try
        {
            var info = new ProcessStartInfo("/bin/kill") { UseShellExecute = false, CreateNoWindow = true };
            info.ArgumentList.Add(signal);
            info.ArgumentList.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var kill = Process.Start(info);
            kill?.WaitForExit(2000);
        }
        catch { }                    // no kill here: play on
    }

    public void Pause()
    {
        Signal("-STOP");
        lock (_lock) { if (_process is not null) _paused = true; }
    }

    public void Resume()
    {
        Signal("-CONT");
        // Cleared even when no reading is left to resume.
        lock (_lock) _paused = false;
    }

    public void Dispose()
    {
        Stop();
    }
}
