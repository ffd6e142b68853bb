using TorsaLio.UI;

namespace TorsaLio.Speech;

/// <summary>
/// An ISpeaker over the voice the device has. The shell hands one over (App.PlatformSpeech), and
/// every call and report passes straight through to it.
/// </summary>
internal sealed class PlatformSpeaker : ISpeaker
{
    private readonly IPlatformSpeech _voice;

    public PlatformSpeaker(IPlatformSpeech voice)
    {
        _voice = voice;
        // The handlers read this speaker's events when they fire, so anyone who subscribes later
        // still gets the reports. Without them, words, finishes and failures from the device would
        // reach no one.
        _voice.WordSpoken += (g, at, n) => WordSpoken?.Invoke(g, at, n);
        _voice.Finished += g => Finished?.Invoke(g);
        _voice.Failed += (g, why) => Failed?.Invoke(g, why);
    }

    public string Engine => _voice.Engine;
    public IReadOnlyList<string> Voices => _voice.Voices;

    public string Voice
    {
        get => _voice.Voice;
        set => _voice.Voice = value;
    }

    public int Rate
    {
        get => _voice.Rate;
        // The device voice only ever sees a pace from -10 to 10. For example, 25 becomes 10, which
        // the self-check relies on.
        set => _voice.Rate = Math.Clamp(value, -10, 10);
    }

    public event Action<int, int, int>? WordSpoken;
    public event Action<int>? Finished;
    public event Action<int, string>? Failed;

    public int Speak(string text) => _voice.Speak(text);
    public void Stop() => _voice.Stop();
    public void Pause() => _voice.Pause();
    public void Resume() => _voice.Resume();
    public void Dispose()
    {
        // Any exception the device voice throws while closing is swallowed, so Dispose never
        // throws.
        try { _voice.Dispose(); } catch { }
    }

    public bool IsPaused => _voice.IsPaused;

    /// <summary>
    /// The hand-over, end to end with a voice that is not really there, and the parsing a Mac's
    /// listing is read by. Nothing is said: the fake holds what is handed through, and reports back
    /// the way a voice does, so what comes down is checked against what is meant to.
    /// </summary>
    public static (bool ok, string detail) SelfCheck()
    {
        var how = new List<string>();
        // The shell's factory is swapped for the fake and put back in finally, even if a step
        // throws, so the self-check leaves App.PlatformSpeech as it found it.
        var saved = App.PlatformSpeech;
        var fake = new FakeVoice();
        try
        {
            App.PlatformSpeech = () => fake;
            using (var speaker = Speakers.Create(silent: false))
            {
                if (speaker is not PlatformSpeaker) how.Add("with a device voice handed over, the door is " + speaker.GetType().Name);
                if (speaker.Engine != fake.Engine) how.Add("engine " + speaker.Engine);
                if (string.Join("|", speaker.Voices) != "Ava (en-US)|Anna (de-DE)")
                    how.Add("voices " + string.Join("|", speaker.Voices));

                var words = new List<string>(); int finished = 0; string failed = "";
                speaker.WordSpoken += (g, at, n) => words.Add(g + ":" + at + "+" + n);
                speaker.Finished += g => finished = g;
                speaker.Failed += (g, why) => failed = g + ":" + why;

                speaker.Voice = "Anna (de-DE)"; speaker.Rate = 25;
                int g2 = speaker.Speak("Guten Tag");
                if (fake.Spoken != "Guten Tag" || fake.Voice != "Anna (de-DE)" || fake.Rate != 10)
                    how.Add($"passed on: text '{fake.Spoken}', voice {fake.Voice}, pace {fake.Rate} (25 asked, 10 is the most)");
                // The fake reports "Guten" at 0 with length 5 and "Tag" at 6 with length 3, both
                // for generation 1.
                if (g2 != 1 || string.Join(" ", words) != "1:0+5 1:6+3" || finished != 1)
                    how.Add($"reports back: generation {g2}, words {string.Join(" ", words)}, finished {finished}");

                speaker.Pause();
                bool was = speaker.IsPaused; speaker.Resume();
                if (!was || speaker.IsPaused) how.Add("pause and resume not passed on");

                fake.Fail();
                if (failed != "1:no voice") how.Add("a failure came back as '" + failed + "'");

                speaker.Stop();
                if (!fake.Stopped) how.Add("stop not passed on");
            }
        }
        catch (Exception fail) { how.Add(fail.GetType().Name + ": " + fail.Message); }
        finally { App.PlatformSpeech = saved; }

        // Each line holds a name, then a locale, then "#" and a sample. Names may contain spaces
        // and parentheses, and the trailing blank line must produce no name.
        const string list =
            "Albert              en_US    # I have a frog in my throat. No, I mean a real frog!\n" +
            "Bad News            en_US    # The light you see at the end of the tunnel is the headlamp of a fast approaching train.\n" +
            "Amélie (Enhanced)   fr_CA    # Bonjour! Je m'appelle Amélie.\n" +
            "\n";
        string names = string.Join("|", MacSaySpeaker.ParseVoices(list));
        if (names != "Albert|Bad News|Amélie (Enhanced)") how.Add("the Mac's voice listing read as " + names);
        // The expected paces are 175 words a minute at 0, 350 at 10 and 88 at -10.
        if (MacSaySpeaker.WordsPerMinute(0) != 175 || MacSaySpeaker.WordsPerMinute(10) != 350
            || MacSaySpeaker.WordsPerMinute(-10) != 88)
            how.Add($"words a minute {MacSaySpeaker.WordsPerMinute(-10)}/{MacSaySpeaker.WordsPerMinute(0)}/{MacSaySpeaker.WordsPerMinute(10)}");

        string onTheMac = "not a Mac: its door not opened";
        // This part only runs on macOS. Everywhere else, onTheMac keeps its "not a Mac" text.
        if (OperatingSystem.IsMacOS())
        {
            // On this machine the door opens the Mac's own voice, and what it says it has is what the
            // Mac says the machine has.
            try
            {
                using var live = Speakers.Create(silent: false);
                onTheMac = "on this Mac the door is " + live.GetType().Name + " with " + live.Voices.Count + " voices";
                // Not an empty talker either: a machine with no voices at all is one to hear about.
                if (live is not MacSaySpeaker || live.Voices.Count == 0) how.Add(onTheMac);
            }
            catch (Exception e) { how.Add("on this Mac the door did not open: " + e.Message); }
        }

        // Any recorded problem fails the whole check, and all problems are reported together,
        // separated by "; ".
        if (how.Count > 0) return (false, string.Join("; ", how));
        return (true, "a handed-over voice is the door, and its calls and reports pass both ways; the Mac's listing gives " + names.Split('|').Length
               + " names; " + onTheMac);
    }

    /// <summary>A device's voice with a phone's name, holding what is handed through.</summary>
    private sealed class FakeVoice : IPlatformSpeech
    {
        public bool Stopped;
        public string Engine => "a phone (test)";
        public IReadOnlyList<string> Voices { get; } = new[] { "Ava (en-US)", "Anna (de-DE)" };
        public string Voice { get; set; } = "Ava (en-US)";
        public int Rate { get; set; }
        public bool IsPaused { get; private set; }
        public string Spoken = "";

        public event Action<int, int, int>? WordSpoken;
        public event Action<int>? Finished;
        public event Action<int, string>? Failed;

        public int Speak(string text)
        {
            Spoken = text;
            // These offsets match "Guten Tag" as spoken in the self-check.
            WordSpoken?.Invoke(1, 0, 5);
            WordSpoken?.Invoke(1, 6, 3);
            Finished?.Invoke(1);
            return 1;
        }

        public void Fail() => Failed?.Invoke(1, "no voice");
        public void Stop() => Stopped = true;
        public void Pause() => IsPaused = true;
        public void Resume() => IsPaused = false;
        public void Dispose() { }
    }
}
