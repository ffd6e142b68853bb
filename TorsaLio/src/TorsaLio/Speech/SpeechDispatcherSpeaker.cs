using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TorsaLio.Speech;

/// <summary>
/// The Linux door: Speech Dispatcher, the desktop's speech daemon, spoken to over its Unix
/// socket in its own wire protocol (SSIP). No SDK is linked, and SSIP sends an event for every
/// mark that was reached, which is what makes reading along possible.
/// </summary>
internal sealed class SpeechDispatcherSpeaker : ISpeaker, IDisposable
{
    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    private readonly StreamWriter _writer;
    private readonly Thread _reader;
    private readonly object _commandLock = new(); // one command and its reply at a time
    /// <summary>
    /// The reader thread fills this queue with replies, and Command drains it.
    /// </summary>
    private readonly BlockingCollection<(int code, List<string> lines)> _replies = new();
    /// <summary>
    /// The reader thread fills this queue with events, and EventLoop drains it on its own thread.
    /// </summary>
    private readonly BlockingCollection<(int code, List<string> lines)> _events = new();
    private readonly object _speakLock = new(); // held by Speak until the message id is recorded
    private readonly List<(string name, string module, string voice, string language)> _voices = new();
    private string _module = "";
    /// <summary>
    /// Offsets and lengths into the text passed to Speak, indexed by mark name.
    /// </summary>
    private readonly List<(int from, int length)> _marks = new();
    private volatile bool _paused;
    private volatile bool _closed;
    /// <summary>
    /// _generation counts Stop calls. _currentGeneration is the generation the current message's
    /// events report.
    /// </summary>
    private int _generation;
    private int _currentGeneration;
    /// <summary>
    /// -1 means no message is being spoken.
    /// </summary>
    private int _currentMessage = -1;
    private int _rate;
    private string _voice;
    private readonly bool _ssml;

    public string Engine => "Linux (Speech Dispatcher)";

    public event Action<int, int, int> WordSpoken;
    public event Action<int> Finished;
    public event Action<int, string> Failed;

    /// <summary>The service's own address protocol: SPEECHD_ADDRESS when it is set, else where
    /// the daemon leaves its socket when left to itself.</summary>
    public static string DefaultSocketPath()
    {
        string configured = Environment.GetEnvironmentVariable("SPEECHD_ADDRESS");
        // Only the unix_socket form of the address is used. Any other form falls through to the
        // default paths.
        if (!string.IsNullOrWhiteSpace(configured) && configured.StartsWith("unix_socket:", StringComparison.Ordinal))
            return configured.Substring("unix_socket:".Length);
        string runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        return !string.IsNullOrWhiteSpace(runtime)
            ? Path.Combine(runtime, "speech-dispatcher", "speechd.sock")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "speech-dispatcher", "speechd.sock");
    }

    public SpeechDispatcherSpeaker(string socketPath = null, bool spawn = true)
    {
        string path = socketPath ?? DefaultSocketPath();
        _socket = Connect(path, spawn);
        _stream = new NetworkStream(_socket, ownsSocket: true);
        // UTF-8 without a byte-order mark: speechd would otherwise read it as part of the first
        // command on the wire.
        _writer = new StreamWriter(_stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        // A background thread, so an undisposed speaker does not keep the process alive.
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "TorsaLio Speech Dispatcher" };
        _reader.Start();
        new Thread(EventLoop) { IsBackground = true, Name = "TorsaLio Speech Dispatcher events" }.Start();
        // SSIP separates fields with spaces, so spaces in the user name become underscores. Any
        // reply other than 208 makes the constructor throw.
        Expect(Command($"SET SELF CLIENT_NAME {Environment.UserName.Replace(' ', '_')}:torsalio:readaloud"), 208, "the client name");
        Expect(Command("SET SELF NOTIFICATION ALL on"), 220, "notifications");
        // SSML is optional. Without it the text is sent plain, _marks stays empty, and no
        // WordSpoken is raised.
        _ssml = Command("SET SELF SSML_MODE on").code == 219;
        // The desktop's default module first, then the others it offers; the default is set
        // again at the end.
        var current = Command("GET OUTPUT_MODULE");
        // The 251 reply carries the module name on its first data line.
        string first = current.code == 251 && current.lines.Count > 0 ? current.lines[0].Trim() : "";
        var listed = Command("LIST OUTPUT_MODULES");
        var modules = listed.code == 250 ? listed.lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : new List<string>();
        if (first.Length > 0)
        {
            // The default module is moved to the front, so its voices head the Voices list.
            modules.Remove(first);
            modules.Insert(0, first);
        }
        // An empty module skips SET OUTPUT_MODULE and lists whatever module the daemon has now.
        if (modules.Count == 0) modules.Add(""); // an empty module is the daemon's own default
        foreach (string module in modules)
        {
            // A module the daemon refuses contributes no voices.
            if (module.Length > 0 && Command($"SET SELF OUTPUT_MODULE {module}").code != 216) continue;
            var listing = Command("LIST SYNTHESIS_VOICES");
            if (listing.code != 249) continue;
            foreach (string line in listing.lines)
            {
                // Each line is name, language and variant, separated by tabs.
                string[] fields = line.Split('\t');
                string name = fields[0].Trim();
                if (name.Length == 0) continue;
                string language = fields.Length > 1 ? fields[1].Trim() : "";
                string variant = fields.Length > 2 ? fields[2].Trim() : "";
                if (variant.Length > 0 && variant != "none") continue; // a variant, not a voice of its own
                // Example: "German" with "de" on espeak-ng becomes "German (de) — espeak-ng". When
                // the name already contains the language, it is not added again.
                string label = (language.Length > 0 && !name.Contains(language, StringComparison.OrdinalIgnoreCase)
                    ? $"{name} ({language})" : name) + (module.Length > 0 ? $" — {module}" : "");
                // When two entries give the same label, the first one wins.
                if (!_voices.Any(v => v.name == label)) _voices.Add((label, module, name, language));
            }
        }
        // Listing leaves the daemon on the last module listed, so the default is set back. With
        // one module the daemon never left it.
        if (first.Length > 0 && modules.Count > 1) Command($"SET SELF OUTPUT_MODULE {first}");
        // This records the daemon's module, so the Voice setter knows when to switch.
        _module = first;
    }

    private static Socket Connect(string path, bool spawn)
    {
        Exception failure = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                client.Connect(new UnixDomainSocketEndPoint(path));
                return client;
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            // The daemon is spawned only once. A second failure, spawn turned off, or a platform
            // other than Linux ends the attempts.
            if (attempt > 0 || !spawn || !OperatingSystem.IsLinux()) break;
            // `--spawn` starts the daemon unless it is already running; its socket may take a
            // moment to appear.
            try
            {
                var start = new ProcessStartInfo("speech-dispatcher", "--spawn") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using var process = Process.Start(start);
                process?.WaitForExit(5000);
                // This polls for the socket file for up to 20 × 100 ms = 2 s.
                for (int wait = 0; wait < 20 && !File.Exists(path); wait++) Thread.Sleep(100);
            }
            catch (Exception exception)
            {
                failure = exception;
                // If the process cannot be started at all, there is no second attempt.
                break;
            }
        }
        // The message ends with the last exception's message, if there was one.
        throw new InvalidOperationException(
            $"Speech Dispatcher is not running and could not be started (its socket: {path}). " +
            $"Install the desktop's speech service — the package speech-dispatcher, with espeak-ng or another voice — and try again. {failure?.Message}");
    }

    private void ReadLoop()
    {
        var pending = new List<string>();
        try
        {
            using var reader = new StreamReader(_stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // "NNN-" carries a line of the reply, "NNN " ends it. 7xx are events; everything
                // else is the reply to the command in flight.
                if (line.Length >= 4 && char.IsDigit(line[0]) && char.IsDigit(line[1]) && char.IsDigit(line[2]) && line[3] == '-')
                {
                    pending.Add(line.Substring(4));
                    continue;
                }
                // A three-digit code followed by a space, or by nothing, closes the reply. Lines
                // that match neither form are ignored.
                if (line.Length >= 3 && int.TryParse(line.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out int code)
                    && (line.Length == 3 || line[3] == ' '))
                {
                    // The list is replaced rather than cleared because the old one now belongs to
                    // the queue or to Event on another path.
                    var collected = pending;
                    pending = new List<string>();
                    // Events are handed to their own thread, so WordSpoken and Finished
                    // handlers do not hold up further reading while they run.
                    if (code >= 700 && code <= 799) _events.Add((code, collected));
                    else _replies.Add((code, collected));
                }
            }
        }
        catch
        {
            // The connection ended — the daemon went away or this object is being disposed.
        }
        finally
        {
            // From here on Command answers -1 without writing.
            _closed = true;
            // Completing the queue makes a Command waiting in Take return at once with no reply,
            // instead of waiting out its 30 s.
            try { _replies.CompleteAdding(); } catch { }
            try { _events.CompleteAdding(); } catch { }
        }
    }

    private void EventLoop()
    {
        // In order, and never while Speak is still recording the id of the message it queued. A
        // handler that throws costs only its own event.
        foreach (var (code, lines) in _events.GetConsumingEnumerable())
        {
            try { lock (_speakLock) Event(code, lines); } catch { }
        }
        // The connection has closed and the events it sent are handled: a message still in
        // flight is reported as failed under its own generation.
        lock (_speakLock)
        {
            if (_currentMessage < 0) return;
            int generation = _currentGeneration;
            _currentMessage = -1;
            try { Failed?.Invoke(generation, "the connection to Speech Dispatcher closed"); } catch { }
        }
    }

    private void Event(int code, List<string> payload)
    {
        // "<message> <client> <index-mark>", one line each.
        int message = payload.Count > 0 && int.TryParse(payload[0].Trim(), out int id) ? id : -1;
        // Only the message last queued by Speak gets through. Late END or CANCEL events for a
        // stopped message are dropped here.
        if (message != _currentMessage) return; // a cancelled message finishing late
        int generation = _currentGeneration;
        switch (code)
        {
            // The mark name is an index into _marks. Marks that are out of range or not numbers
            // are ignored.
            case 700 when payload.Count > 2 && int.TryParse(payload[2].Trim(), out int mark) && mark >= 0 && mark < _marks.Count:
                WordSpoken?.Invoke(generation, _marks[mark].from, _marks[mark].length);
                break;
            case 702: // END
                _currentMessage = -1;
                _paused = false;
                Finished?.Invoke(generation);
                break;
            // CANCEL clears the message without raising Finished.
            case 703: // CANCEL
                _currentMessage = -1;
                _paused = false;
                break;
            // Pause and resume events keep IsPaused in step with what the daemon reports.
            case 704:
                _paused = true;
                break;
            case 705:
                _paused = false;
                break;
        }
    }

    // ---------------------------------------------------------------- the interface

    public IReadOnlyList<string> Voices => _voices.Select(v => v.name).ToList();

    public string LanguageOf(string voice)
    {
        var match = _voices.FirstOrDefault(x => x.name == voice || x.voice == voice);
        // An unknown voice gives the default tuple, so the result is null.
        return string.IsNullOrEmpty(match.language) ? null : match.language;
    }

    public string Voice
    {
        get => _voice;
        set
        {
            if (string.IsNullOrEmpty(value)) return;
            var match = _voices.FirstOrDefault(x => x.name == value || x.voice == value);
            // For an unknown voice FirstOrDefault yields the default tuple, whose voice is null.
            if (match.voice == null) return; // it is not one of the voices the daemon offered
            // A voice is found by its label or by the daemon's own name.
            if (match.module.Length > 0 && match.module != _module)
            {
                // A voice belongs to one module; the voice is set together with its module.
                if (Command($"SET SELF OUTPUT_MODULE {match.module}").code != 216) return;
                _module = match.module;
            }
            // _voice changes only on 209. A module switched just above stays switched even if the
            // voice is refused.
            if (Command($"SET SELF SYNTHESIS_VOICE {match.voice}").code == 209) _voice = match.name;
        }
    }

    /// <summary>−10 to +10; Speech Dispatcher's own rate runs from −100 to +100, so each step
    /// here is ten of its.</summary>
    public int Rate
    {
        get => _rate;
        set
        {
            // Example: 4 is sent as 40, and 15 is clamped to 10 and sent as 100. The reply is not
            // checked, so the getter returns the clamped value either way.
            _rate = Math.Clamp(value, -10, 10);
            Command($"SET SELF RATE {_rate * 10}");
        }
    }

    public bool IsPaused => _paused;

    public int Speak(string text)
    {
        // Stop runs before the generation is read, so the number returned is the one Stop just
        // created. The previous passage's events never carry it.
        Stop(); // each passage is spoken by itself, and a new one cancels the last
        int generation = _generation;
        _marks.Clear();
        string document = _ssml ? Ssml(text, _marks) : text;
        lock (_speakLock)
        {
            var reply = Command("SPEAK", document);
            // The first line of a 225 reply is the message id that events quote.
            if (reply.code != 225 || reply.lines.Count == 0 || !int.TryParse(reply.lines[0].Trim(), out int message))
            {
                // The failure is raised on the caller's thread, and the generation is still returned.
                Failed?.Invoke(generation, $"Speech Dispatcher did not queue the text (reply {reply.code}: {string.Join(" ", reply.lines)}).");
                return generation;
            }
            _currentGeneration = generation;
            _currentMessage = message;
        }
        return generation;
    }

    /// <summary>The text as the service's XML UI language: a mark before every word, with the
    /// text's own characters escaped. Whitespace is kept, line breaks as spaces, and the marks are
    /// numbered from zero — the number is the index into <paramref name="marks"/>.</summary>
    public static string Ssml(string text, List<(int from, int length)> marks)
    {
        var builder = new StringBuilder("<speak>");
        for (int i = 0; i < text.Length; )
        {
            if (char.IsWhiteSpace(text[i]))
            {
                // A newline becomes one space, one character for one, so every later word keeps
                // its offset in the original text. The offsets in marks index the caller's text,
                // not the SSML.
                builder.Append(text[i] == '\n' ? ' ' : text[i]);
                i++;
                continue;
            }
            int from = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            // The mark comes before its word, so event 700 for mark n arrives as word n begins.
            builder.Append("<mark name=\"").Append(marks.Count.ToString(CultureInfo.InvariantCulture)).Append("\"/>");
            // Example: "Hello brave new\nworld." gives (0,5), (6,5), (12,3), (16,6).
            marks.Add((from, i - from));
            builder.Append(Escape(text.AsSpan(from, i - from)));
        }
        return builder.Append("</speak>").ToString();
    }

    private static string Escape(ReadOnlySpan<char> s)
    {
        var builder = new StringBuilder(s.Length + 8);
        foreach (char c in s)
            builder.Append(c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", _ => c.ToString() });
        return builder.ToString();
    }

    public void Stop()
    {
        // Raised before anything else, so events still arriving for the old message carry a stale
        // generation, and the Speak that calls this returns the new one.
        _generation++; // hands whatever the daemon says next to nobody
        bool spoke = _currentMessage >= 0;
        _currentMessage = -1;
        _paused = false;
        // STOP SELF is sent only while a message is current, so an idle Stop costs no round trip.
        if (spoke) Command("STOP SELF");
    }

    public void Pause()
    {
        // Pause and Resume act only while a message is current and the state would change. The 704
        // and 705 events also update _paused.
        if (_currentMessage < 0 || _paused) return;
        if (Command("PAUSE SELF").code == 211) _paused = true;
    }

    public void Resume()
    {
        if (_currentMessage < 0 || !_paused) return;
        if (Command("RESUME SELF").code == 212) _paused = false;
    }

    /// <summary>One command and its reply, the whole payload included. The conversation stays
    /// serial under one lock, so the replies it collects are the command's own.</summary>
    private (int code, List<string> lines) Command(string text, string data = null)
    {
        lock (_commandLock)
        {
            // Once the connection is closed, every command answers -1 without touching the socket.
            if (_closed) return (-1, new List<string>());
            try
            {
                _writer.WriteLine(text);
                if (data != null)
                {
                    // SPEAK is answered twice: 230 before the body and 225 after it. Both are
                    // taken under the same lock.
                    var ready = Take();
                    if (ready.code != 230) return ready; // 430 DATA not accepted, for one
                    // Folding "\r\n" to "\n" first means a CRLF text does not leave a trailing
                    // carriage return on each line. Every line then goes out with the writer's own
                    // CRLF.
                    foreach (string line in data.Replace("\r\n", "\n").Split('\n'))
                        _writer.WriteLine(line.StartsWith('.') ? "." + line : line); // a lone "." would end the text
                    // A line holding only "." ends the data; the 225 reply that follows carries
                    // the message id.
                    _writer.WriteLine(".");
                }
                return Take();
            }
            catch (Exception exception)
            {
                // A write failure comes back as code -1 carrying the exception's message, not as a
                // throw.
                return (-1, new List<string> { exception.Message });
            }
        }
    }

    private (int code, List<string> lines) Take(int ms = 30000)
    {
        try
        {
            // A timeout gives code -1.
            return _replies.TryTake(out var reply, ms) ? reply : (-1, new List<string> { "no reply from Speech Dispatcher" });
        }
        catch (InvalidOperationException)
        {
            return (-1, new List<string> { "the connection closed" });
        }
    }

    private static void Expect((int code, List<string> lines) reply, int code, string what)
    {
        if (reply.code != code)
            throw new InvalidOperationException($"Speech Dispatcher refused {what} (reply {reply.code}: {string.Join(" ", reply.lines)}).");
    }

    public void Dispose()
    {
        try { Stop(); } catch { }
        // QUIT goes out while the connection is still open. Disposing the writer afterwards closes
        // the stream, which owns the socket, and that ends ReadLoop.
        try { Command("QUIT"); } catch { }
        _closed = true;
        try { _writer.Dispose(); } catch { }
        try { _stream.Dispose(); } catch { }
    }

    /// <summary>
    /// Talked to something pretending to be speechd — a Unix socket that answers the real wire
    /// protocol — so the commands, the event loop and the mark index are checked without a desktop
    /// speech service. A real socket on a real thread: the unix_socket transport is speechd's own.
    /// </summary>
    public static (bool ok, string detail) SelfCheck()
    {
        string dir = Path.Combine(Path.GetTempPath(), "TorsaLio", "ssip-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "speechd.sock");
        // Bind fails if a socket file is already there, so any left from an earlier run is
        // removed.
        try { File.Delete(path); } catch { }
        var failures = new List<string>();
        using var server = new FakeSsipServer(path);
        try
        {
            using var speaker = new SpeechDispatcherSpeaker(path, spawn: false);
            if (speaker.Engine != "Linux (Speech Dispatcher)") failures.Add("engine " + speaker.Engine);
            // pico comes first because it is the fake server's default, and espeak-ng's "+Alex"
            // variant is dropped.
            if (speaker.Voices.Count != 3 || speaker.Voices[0] != "samantha (en-US) — pico"
                || speaker.Voices[1] != "English (America) (en-US) — espeak-ng" || speaker.Voices[2] != "German (de) — espeak-ng")
                failures.Add("voices: " + string.Join(" | ", speaker.Voices));
            speaker.Voice = "German (de) — espeak-ng";
            if (speaker.Voice != "German (de) — espeak-ng") failures.Add("voice not set: " + speaker.Voice);
            speaker.Rate = 4;
            if (speaker.Rate != 4) failures.Add("rate " + speaker.Rate);

            // One passage through: the marks come back as words, in order and placed on the
            // text, and the end is reported for the text that was spoken.
            var words = new List<(int generation, int from, int length)>();
            var finished = -1;
            string failed = null;
            using var done = new ManualResetEventSlim(false);
            speaker.WordSpoken += (g, f, l) => { lock (words) words.Add((g, f, l)); };
            speaker.Finished += g => { finished = g; done.Set(); };
            speaker.Failed += (g, why) => { failed = why; done.Set(); };
            int generation = speaker.Speak("Hello brave new\nworld.");
            if (!done.Wait(5000)) failures.Add("no end event in 5 s");
            if (failed != null) failures.Add("failed: " + failed);
            if (finished != generation) failures.Add($"finished generation {finished}, spoke {generation}");
            lock (words)
            {
                var expected = new[] { (generation, 0, 5), (generation, 6, 5), (generation, 12, 3), (generation, 16, 6) };
                // Each mark names the word it belongs to.
                if (!words.SequenceEqual(expected))
                    failures.Add("words: " + string.Join(" ", words.Select(w => $"{w.generation}@{w.from}+{w.length}")));
            }
            var commands = server.Received;
            if (!commands.Any(l => l.StartsWith("SET SELF CLIENT_NAME ", StringComparison.Ordinal) && l.EndsWith(":torsalio:readaloud", StringComparison.Ordinal)))
                failures.Add("no client name");
            if (!commands.Contains("SET SELF SYNTHESIS_VOICE German")) failures.Add("voice command not sent");
            // The voice command must follow the last switch to espeak-ng.
            if (commands.IndexOf("SET SELF SYNTHESIS_VOICE German") < commands.LastIndexOf("SET SELF OUTPUT_MODULE espeak-ng"))
                failures.Add("module not switched before the voice");
            if (!commands.Contains("SET SELF OUTPUT_MODULE pico")) failures.Add("default module not restored after listing");
            if (!commands.Contains("SET SELF RATE 40")) failures.Add("rate command not sent");
            string spoken = server.LastText;
            if (spoken == null || !spoken.StartsWith("<speak><mark name=\"0\"/>Hello <mark name=\"1\"/>brave", StringComparison.Ordinal)
                || !spoken.EndsWith("<mark name=\"3\"/>world.</speak>", StringComparison.Ordinal))
                failures.Add("ssml: " + spoken);

            // Pause, resume, stop — and the old generation's events are gone with it.
            speaker.Speak("A second text that is paused.");
            Thread.Sleep(50);
            speaker.Pause();
            if (!speaker.IsPaused) failures.Add("not paused");
            speaker.Resume();
            if (speaker.IsPaused) failures.Add("not resumed");
            int before = speaker._generation;
            speaker.Stop();
            if (speaker._generation != before + 1) failures.Add("stop did not raise the generation");
            if (!server.Received.Contains("STOP SELF")) failures.Add("stop command not sent");
            if (!server.Received.Contains("PAUSE SELF") || !server.Received.Contains("RESUME SELF")) failures.Add("pause/resume not sent");

            // A period at the start of a text is doubled by the dot-stuffing the end marker needs.
            done.Reset();
            speaker.Speak(".NET\n.reads");
            done.Wait(5000);
            if (server.LastText == null || !server.LastText.Contains("/>.NET", StringComparison.Ordinal)
                || !server.LastText.Contains("/>.reads", StringComparison.Ordinal))
                failures.Add("period lines: " + server.LastText);

            done.Reset();
            speaker.Speak("a<b & c");
            done.Wait(5000);
            if (server.LastText == null || !server.LastText.Contains("a&lt;b", StringComparison.Ordinal) || !server.LastText.Contains("&amp;", StringComparison.Ordinal))
                failures.Add("escaping: " + server.LastText);
        }
        catch (Exception failure)
        {
            failures.Add(failure.GetType().Name + ": " + failure.Message);
        }
        // On a Linux machine the factory door must pick this one — the one a person hears.
        if (OperatingSystem.IsLinux())
        {
            // A failure whose message names Speech Dispatcher counts as a pass: the service is
            // absent, but this class was chosen.
            try { using var door = Speakers.Create(false); if (door.Engine != "Linux (Speech Dispatcher)") failures.Add("Linux door is " + door.Engine); }
            catch (Exception failure) { if (!failure.Message.Contains("Speech Dispatcher", StringComparison.Ordinal)) failures.Add("Linux without the service: " + failure.Message); }
        }
        try { File.Delete(path); Directory.Delete(dir); } catch { }
        return (failures.Count == 0, failures.Count == 0 ? null : string.Join("; ", failures));
    }

    /// <summary>A listening socket that answers SSIP the way speechd's socket module does, scripted
    /// from the commands it receives: LastText holds what the last SPEAK carried.</summary>
    private sealed class FakeSsipServer : IDisposable
    {
        private readonly Socket _listener;
        private readonly Thread _thread;
        private readonly string _path;
        public string LastText { get; private set; }
        public List<string> RawLastLines { get; private set; } = new();
        private int _nextId = 100;
        private string _module = "pico";
        public List<string> Received { get; } = new();

        public FakeSsipServer(string path)
        {
            _path = path;
            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            _listener.Bind(new UnixDomainSocketEndPoint(path));
            _listener.Listen(1);
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        private void Serve()
        {
            try
            {
                using var client = _listener.Accept();
                using var stream = new NetworkStream(client, ownsSocket: false);
                using var reader = new StreamReader(stream, new UTF8Encoding(false));
                using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (Received) Received.Add(line);
                    if (line.StartsWith("SET SELF CLIENT_NAME ", StringComparison.Ordinal))
                        writer.WriteLine("208 OK CLIENT NAME SET");
                    else if (line == "SET SELF NOTIFICATION ALL on")
                        writer.WriteLine("220 OK NOTIFICATION SET");
                    else if (line == "SET SELF SSML_MODE on")
                        writer.WriteLine("219 OK SSML MODE SET");
                    else if (line == "LIST OUTPUT_MODULES")
                    {
                        writer.WriteLine("250-espeak-ng");
                        writer.WriteLine("250-pico");
                        writer.WriteLine("250 OK MODULE LIST SENT");
                    }
                    else if (line == "GET OUTPUT_MODULE")
                    {
                        writer.WriteLine("251-" + _module);
                        writer.WriteLine("251 OK GET RETURNED");
                    }
                    else if (line.StartsWith("SET SELF OUTPUT_MODULE ", StringComparison.Ordinal))
                    {
                        _module = line.Substring("SET SELF OUTPUT_MODULE ".Length).Trim();
                        writer.WriteLine("216 OK OUTPUT MODULE SET");
                    }
                    else if (line == "LIST SYNTHESIS_VOICES")
                    {
                        // pico is the desktop's own default; espeak-ng also lists a variant,
                        // which is not a voice of its own.
                        if (_module == "pico")
                        {
                            writer.WriteLine("249-samantha\ten-US\tnone");
                        }
                        else
                        {
                            writer.WriteLine("249-English (America)\ten-US\tnone");
                            writer.WriteLine("249-English (America)+Alex\ten-US\tAlex");
                            writer.WriteLine("249-German\tde\tnone");
                        }
                        writer.WriteLine("249 OK VOICE LIST SENT");
                    }
                    else if (line.StartsWith("SET SELF SYNTHESIS_VOICE ", StringComparison.Ordinal))
                        writer.WriteLine("209 OK VOICE SET");
                    else if (line.StartsWith("SET SELF RATE ", StringComparison.Ordinal))
                        writer.WriteLine("203 OK RATE SET");
                    else if (line == "STOP SELF")
                    {
                        writer.WriteLine("210 OK STOPPED");
                        // A CANCEL is sent for the last queued id, with client 1.
                        if (_nextId > 100) { writer.WriteLine($"703-{_nextId - 1}"); writer.WriteLine("703-1"); writer.WriteLine("703 CANCELED"); }
                    }
                    else if (line == "PAUSE SELF")
                    {
                        writer.WriteLine("211 OK PAUSED");
                        writer.WriteLine($"704-{_nextId - 1}"); writer.WriteLine("704-1"); writer.WriteLine("704 PAUSED");
                    }
                    else if (line == "RESUME SELF")
                    {
                        writer.WriteLine("212 OK RESUMED");
                        writer.WriteLine($"705-{_nextId - 1}"); writer.WriteLine("705-1"); writer.WriteLine("705 RESUMED");
                    }
                    else if (line == "QUIT")
                    {
                        writer.WriteLine("231 HAPPY HACKING");
                        // Returning after QUIT ends the conversation; the listener accepts only
                        // one client.
                        return;
                    }
                    else if (line == "SPEAK")
                    {
                        writer.WriteLine("230 OK RECEIVING DATA");
                        var lines = new List<string>();
                        var text = new StringBuilder();
                        string body;
                        while ((body = reader.ReadLine()) != null && body != ".")
                        {
                            lines.Add(body);
                            if (text.Length > 0) text.Append('\n');
                            // This undoes the dot-stuffing that Command adds.
                            text.Append(body.StartsWith("..", StringComparison.Ordinal) ? body.Substring(1) : body);
                        }
                        RawLastLines = lines;
                        LastText = text.ToString();
                        int message = _nextId++;
                        writer.WriteLine($"225-{message}");
                        writer.WriteLine("225 OK MESSAGE QUEUED");
                        writer.WriteLine($"701-{message}"); writer.WriteLine("701-1"); writer.WriteLine("701 BEGIN");
                        // The first text, and any with fewer than three spaces, is played through
                        // to its end; the others stay queued until they are stopped.
                        if (_nextId == 101 || text.ToString().Count(c => c == ' ') < 3)
                        {
                            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text.ToString(), "<mark name=\"(\\d+)\"/>"))
                            {
                                writer.WriteLine($"700-{message}"); writer.WriteLine("700-1");
                                writer.WriteLine("700-" + match.Groups[1].Value); writer.WriteLine("700 INDEX MARK");
                            }
                            writer.WriteLine($"702-{message}"); writer.WriteLine("702-1"); writer.WriteLine("702 END");
                        }
                    }
                    else writer.WriteLine("500 ERR UNKNOWN COMMAND");
                }
            }
            catch { }
        }

        public void Dispose()
        {
            try { _listener.Dispose(); } catch { }
            try { File.Delete(_path); } catch { }
        }
    }
}
