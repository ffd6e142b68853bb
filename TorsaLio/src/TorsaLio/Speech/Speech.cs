using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using TorsaLio.L10n;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace TorsaLio.Speech;

// Which of the system's voices speaks what text. Voices are matched by their language,
// never by their name; nothing here knows either engine's API.
internal static class VoiceChoice
{
	/// <summary>
	/// A tag is 2-3 letters then subtags of 2-8 letters or digits joined by '-' or '_'. "(en-US)"
	/// matches, but "(Preview)" does not, since its first part runs past three letters.
	/// </summary>
	private static readonly Regex TagInParentheses = new(@"\(([A-Za-z]{2,3}(?:[-_][A-Za-z0-9]{2,8})*)\)",
		RegexOptions.Compiled | RegexOptions.CultureInvariant);

	// The language tag in parentheses in a voice's label, e.g. "Name (en-US)". If the
	// label carries several, the last one is the voice's own.
	public static string TagInLabel(string? voice)
	{
		if (string.IsNullOrEmpty(voice)) {
			return null;
		}

		var found = TagInParentheses.Matches(voice);
		// With several tags in parentheses, the last one is taken.
		return found.Count > 0 ? found[found.Count - 1].Groups[1].Value : null;
	}

	/// <summary>
	/// Null becomes "", and "en_US" becomes "en-us", so the comparisons below ignore case and
	/// separator.
	/// </summary>
	private static string Normal(string? tag) =>
		(tag ?? "").Trim().Replace('_', '-').ToLowerInvariant();

	// A tag's language without its region or variant: en-US -> en.
	private static string Primary(string tag)
	{
		int dash = tag.IndexOf('-');
		return dash < 0 ? tag : tag[..dash];
	}

	// Does this voice speak that language at all, whatever the region?
	public static bool Speaks(string? voiceTag, string? textTag)
	{
		string v = Normal(voiceTag), t = Normal(textTag);
		// An empty tag on either side never matches, so a voice of unknown language speaks
		// nothing.
		return v.Length > 0 && t.Length > 0 && Primary(v) == Primary(t);
	}

	// The voice for a language: that exact language if one is installed, else the
	// system's own variant of it, else the bare language, else any voice of that language.
	public static string Best(ISpeaker speaker, string? tag, string? systemTag)
	{
		string want = Normal(tag);
		string own = Normal(systemTag);
		// Without a wanted language there is no best voice.
		if (want.Length == 0) {
			return null;
		}

		string wantPrimary = Primary(want);
		// Each kind keeps its first voice in speaker.Voices order. Example: want en-gb, system
		// en-us, voices en-au then en-us gives en-us; without the en-us voice, en-au.
		string exact = null, systemsOwn = null, sameLanguage = null, anyInSameLanguage = null;
		foreach (string voice in speaker.Voices) {
			string got = Normal(speaker.LanguageOf(voice));
			if (got.Length == 0 || Primary(got) != wantPrimary) {
				continue;
			}

			if (got == want && exact == null) {
				exact = voice;
			}
			if (got == own && systemsOwn == null) {
				systemsOwn = voice;
			}
			// A voice tagged with the bare language, e.g. "en".
			if (got == wantPrimary && sameLanguage == null) {
				sameLanguage = voice;
			}
			if (anyInSameLanguage == null) {
				anyInSameLanguage = voice;
			}
		}

		return exact ?? systemsOwn ?? sameLanguage ?? anyInSameLanguage;
	}

	// The voice to take when reading starts for a document in this language, or null to
	// keep the current voice (when it already speaks the document's language).
	public static string ForStart(ISpeaker speaker, string documentTag, string systemTag)
	{
		string current = speaker.Voice;
		// Any region of the document's language keeps the current voice.
		if (current != null && Speaks(speaker.LanguageOf(current), documentTag)) {
			return null;
		}

		string best = Best(speaker, documentTag, systemTag);
		if (best != null) {
			// Null means no change, so the same voice is never selected again.
			return best == current ? null : best;
		}

		// Nothing installed reads this language; without a current voice, take one in the system's language.
		return current == null ? Best(speaker, systemTag, systemTag) : null;
	}

	// A test double: a speaker that says nothing, with voices the test rather than the
	// machine owns.
	internal sealed class ListedVoices : ISpeaker
	{
		private readonly List<(string Name, string Language)> _voices;
		private int _generation;

		public ListedVoices(string systemsOwn, params (string Name, string Language)[] voices)
		{
			_voices = voices.ToList();
			// The given voice is the current one until a test sets another.
			Voice = systemsOwn;
		}

		public string Engine => "a list of voices";
		public IReadOnlyList<string> Voices => _voices.Select(v => v.Name).ToList();
		public string Voice { get; set; }
		/// <summary>
		/// An unknown name finds the default tuple, whose Language is null.
		/// </summary>
		public string LanguageOf(string voice) => _voices.FirstOrDefault(v => v.Name == voice).Language;
		public int Rate { get; set; }
		public bool IsPaused => false;
		public int Spoken { get; private set; }

		public event Action<int, int, int> WordSpoken;
		public event Action<int> Finished;
		public event Action<int, string> Failed;

		// Nothing is spoken; only the count and the generation move on.
		public int Speak(string text)
		{
			Spoken++;
			// The first Speak returns 1.
			return ++_generation;
		}

		public void Stop()
		{
		}

		public void Pause()
		{
		}

		public void Resume()
		{
		}

		public void Dispose()
		{
		}
	}
}

// The classic System.Speech voices. This engine can also write speech to a WAV file.
[SupportedOSPlatform("windows")]
internal sealed class WindowsSpeaker : ISpeaker
{
	private readonly System.Speech.Synthesis.SpeechSynthesizer _synth = new();
	private int _generation;

	public string Engine => "Windows (classic)";
	public event Action<int, int, int> WordSpoken;
	public event Action<int> Finished;
	public event Action<int, string> Failed;

	public WindowsSpeaker(bool silent = false)
	{
		if (silent) {
			// Silent output still synthesizes into a memory stream, so nothing reaches the
			// speakers.
			_synth.SetOutputToWaveStream(new MemoryStream());
		} else {
			_synth.SetOutputToDefaultAudioDevice();
		}

		_synth.SpeakProgress += (_, e) => WordSpoken?.Invoke(_generation, e.CharacterPosition, e.CharacterCount);
		_synth.SpeakCompleted += (_, e) => {
			// Stop cancels speech, and a cancelled completion raises neither Finished nor Failed.
			if (e.Cancelled) {
				return;
			}

			if (e.Error != null) {
				Failed?.Invoke(_generation, e.Error.Message);
			} else {
				Finished?.Invoke(_generation);
			}
		};
	}

	public IReadOnlyList<string> Voices
	{
		get
		{
			try {
				// Only enabled voices are offered; LanguageOf searches all installed ones.
				return _synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
			} catch {
				return Array.Empty<string>();
			}
		}
	}

	public string LanguageOf(string voice)
	{
		try {
			return _synth.GetInstalledVoices().FirstOrDefault(v => v.VoiceInfo.Name == voice)?.VoiceInfo.Culture?.Name;
		} catch {
			return null;
		}
	}

	public string Voice
	{
		get
		{
			try {
				return _synth.Voice?.Name;
			} catch {
				return null;
			}
		}
		set
		{
			if (string.IsNullOrEmpty(value)) {
				return;
			}

			try {
				_synth.SelectVoice(value);
			} catch {
				// A voice that isn't installed: keep the current one.
			}
		}
	}

	public int Rate
	{
		get => _synth.Rate;
		// -10 (slowest) .. 10 (fastest).
		set => _synth.Rate = Math.Clamp(value, -10, 10);
	}

	public bool IsPaused => _synth.State == System.Speech.Synthesis.SynthesizerState.Paused;

	public int Speak(string text)
	{
		// SpeakAsync queues behind any speech still running, so that speech is cancelled first.
		Stop();
		_synth.SpeakAsync(text);
		return _generation;
	}

	public void Stop()
	{
		// Each Stop moves the generation on, so the next Speak returns a number unlike any earlier
		// one.
		_generation++;
		try {
			// A paused synthesizer is resumed first, so Stop never leaves it paused.
			if (_synth.State == System.Speech.Synthesis.SynthesizerState.Paused) {
				_synth.Resume();
			}
		} catch {
		}

		try {
			_synth.SpeakAsyncCancelAll();
		} catch {
		}
	}

	// Speaks on the calling thread until done.
	public void SpeakBlocking(string text) => _synth.Speak(text);

	public void OutputToFile(string path) => _synth.SetOutputToWaveFile(path);

	public void Pause()
	{
		try {
			if (_synth.State == System.Speech.Synthesis.SynthesizerState.Speaking) {
				_synth.Pause();
			}
		} catch {
		}
	}

	public void Resume()
	{
		try {
			if (_synth.State == System.Speech.Synthesis.SynthesizerState.Paused) {
				_synth.Resume();
			}
		} catch {
		}
	}

	public void Dispose()
	{
		Stop();
		_synth.Dispose();
	}
}

// The WinRT synthesizer: every voice Windows has installed. It speaks to a stream, so
// the audio is played through a MediaPlayer, and word positions come from the stream's
// word-boundary metadata as UTF-16 offsets into the text.
[SupportedOSPlatform("windows10.0.17763.0")]
internal sealed class WinRtSpeaker : ISpeaker
{
	private readonly SpeechSynthesizer _synth = new();
	private readonly MediaPlayer _player = new()
	{
		AutoPlay = false,
		AudioCategory = MediaPlayerAudioCategory.Speech,
	};

	private readonly bool _silent;
	private int _generation;
	/// <summary>
	/// -1 never equals a generation, so Pause and Resume do nothing before the first stream is
	/// ready.
	/// </summary>
	private int _playing = -1;
	/// <summary>
	/// Kept for the cue handlers, which run after Speak has returned.
	/// </summary>
	private int _textLength;
	private bool _paused;
	private string _voice;
	private int _rate;

	public string Engine => "Windows (all voices)";
	public event Action<int, int, int> WordSpoken;
	public event Action<int> Finished;
	public event Action<int, string> Failed;

	public WinRtSpeaker(bool silent = false)
	{
		_silent = silent;
		_synth.Options.IncludeWordBoundaryMetadata = true;
		_synth.Options.IncludeSentenceBoundaryMetadata = false;
		// The fallback when the synthesizer's voice can't be read.
		_voice = _synth.Voice?.DisplayName;

		_player.MediaEnded += (_, _) => {
			int g = _playing;
			// An ending that belongs to an older generation is ignored.
			if (g == _generation) {
				Finished?.Invoke(g);
			}
		};
		_player.MediaFailed += (_, e) => {
			int g = _playing;
			string message = null;
			try {
				message = e.ErrorMessage ?? e.Error.ToString();
			} catch {
				message = L.T("the media player could not play the voice");
			}

			if (g == _generation) {
				Failed?.Invoke(g, message);
			}
		};
	}

	// Every voice, named with its language so two voices of one name are told apart
	// in the list.
	public IReadOnlyList<string> Voices
	{
		get
		{
			try {
				// Sorted ignoring case, by ordinal.
				return SpeechSynthesizer.AllVoices.Select(Label).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
			} catch {
				return Array.Empty<string>();
			}
		}
	}

	private static string Label(VoiceInformation v) => $"{v.DisplayName} ({v.Language})";

	// The voice's own language, asked for rather than parsed from its label.
	public string LanguageOf(string voice)
	{
		try {
			return SpeechSynthesizer.AllVoices.FirstOrDefault(x => Label(x) == voice)?.Language;
		} catch {
			return null;
		}
	}

	public string Voice
	{
		get
		{
			try {
				VoiceInformation v = _synth.Voice;
				return v != null ? Label(v) : _voice;
			} catch {
				return _voice;
			}
		}
		set
		{
			if (string.IsNullOrEmpty(value)) {
				return;
			}

			try {
				// A full label is tried first, then a bare display name.
				VoiceInformation chosen = SpeechSynthesizer.AllVoices.FirstOrDefault(x => Label(x) == value) ??
					SpeechSynthesizer.AllVoices.FirstOrDefault(x => x.DisplayName == value);
				if (chosen != null) {
					_synth.Voice = chosen;
					_voice = Label(chosen);
				}
			} catch {
				// A voice that's no longer installed: keep the current one.
			}
		}
	}

	// -10 .. 10 maps onto half .. double speed.
	public int Rate
	{
		get => _rate;
		set
		{
			_rate = Math.Clamp(value, -10, 10);
			try {
				// Rate -10 gives 0.5, 0 gives 1, 5 about 1.41 and 10 gives 2.
				_synth.Options.SpeakingRate = Math.Pow(2, _rate / 10.0);
			} catch {
			}
		}
	}

	public bool IsPaused => _paused;

	public int Speak(string text)
	{
		Stop();
		int g = ++_generation;
		_textLength = text.Length;
		_ = SpeakAsync(text, g);
		return g;
	}

	private async System.Threading.Tasks.Task SpeakAsync(string text, int g)
	{
		// Declared before the try so that the catch can dispose it.
		SpeechSynthesisStream stream = null;
		try {
			stream = await _synth.SynthesizeTextToStreamAsync(text);

			// A Stop or a newer Speak during synthesis moved the generation on.
			if (g != _generation) {
				stream.Dispose();
				return; // Stopped before it was ready.
			}
			// Set only once the stream is ready, so Pause and Resume wait for it.
			_playing = g;
			_paused = false;

			// Silent: nothing is played; the words are reported straight from the
			// stream's metadata, in the order in which they are spoken.
			if (_silent) {
				var words = new List<(int Start, int Length, TimeSpan At)>();
				foreach (var track in stream.TimedMetadataTracks) {
					foreach (var cue in track.Cues) {
						if (cue is SpeechCue sc && IsWordTrack(track) && Range(sc, text.Length) is var r && r.HasValue) {
							words.Add((r.Value.Start, r.Value.Length, sc.StartTime));
						}
					}
				}

				// Cues from several tracks are merged by time so words arrive in spoken order.
				words.Sort((a, b) => a.At.CompareTo(b.At));
				foreach (var w in words) {
					WordSpoken?.Invoke(g, w.Start, w.Length);
				}

				stream.Dispose();
				if (g == _generation) {
					Finished?.Invoke(g);
				}
				return;
			}

			var item = new MediaPlaybackItem(MediaSource.CreateFromStream(stream, stream.ContentType));

			// Highlight from the voice's own word markers: each cue's UTF-16 range
			// is a range of the text handed to SynthesizeTextToStreamAsync.
			for (int i = 0; i < item.TimedMetadataTracks.Count; i++) {
				RegisterTrack(item, i, g);
			}
			// Tracks can appear after the item is created; each one gets handlers only once it is
			// there.
			item.TimedMetadataTracksChanged += (sender, args) => {
				if (args.CollectionChange == Windows.Foundation.Collections.CollectionChange.ItemInserted) {
					RegisterTrack(sender, (int)args.Index, g);
				} else if (args.CollectionChange == Windows.Foundation.Collections.CollectionChange.Reset) {
					for (int i = 0; i < sender.TimedMetadataTracks.Count; i++) {
						RegisterTrack(sender, i, g);
					}
				}
			};

			_player.Source = item;
			_player.Play();
		} catch (Exception ex) {
			// Also reached when synthesis itself throws, with stream still null.
			if (stream != null) {
				stream.Dispose();
			}

			if (g == _generation) {
				Failed?.Invoke(g, ex.Message);
			}
		}
	}

	private void RegisterTrack(MediaPlaybackItem item, int index, int g)
	{
		try {
			var track = item.TimedMetadataTracks[index];
			if (!IsWordTrack(track)) {
				return;
			}

			track.CueEntered += (_, e) => {
				// An older item's cues carry its own generation and are dropped after a Stop.
				if (g != _generation) {
					return;
				}

				if (e.Cue is SpeechCue sc && Range(sc, _textLength) is var r && r.HasValue) {
					WordSpoken?.Invoke(g, r.Value.Start, r.Value.Length);
				}
			};
			// Cues raise CueEntered only while the track is application-presented.
			item.TimedMetadataTracks.SetPresentationMode((uint)index, TimedMetadataTrackPresentationMode.ApplicationPresented);
		} catch {
			// No highlight from this track; the voice still reads.
		}
	}

	// The word-boundary track, told apart from other tracks by "Word" in its id or
	// label. A track with neither an id nor a label is taken for a words track.
	private static bool IsWordTrack(TimedMetadataTrack track)
	{
		string id = "", label = "";
		try {
			id = track.Id ?? "";
		} catch {
		}
		try {
			label = track.Label ?? "";
		} catch {
		}
		if (id.Length == 0 && label.Length == 0) {
			return true;
		}

		return id.Contains("Word", StringComparison.OrdinalIgnoreCase) ||
			label.Contains("Word", StringComparison.OrdinalIgnoreCase);
	}

	// A cue's range clipped to the text: positions are UTF-16 offsets into the input.
	private static (int Start, int Length)? Range(SpeechCue sc, int textLength)
	{
		int? s = sc.StartPositionInInput, e = sc.EndPositionInInput;
		if (s == null || e == null) {
			return null;
		}

		int start = s.Value, end = e.Value;
		// A start outside the text gives no word.
		if (start < 0 || start >= textLength) {
			return null;
		}

		// The end position is inclusive, hence +1. Start 4, end 8 gives length 5. With a text
		// length of 6, it is clipped to 2, and it is never below 1.
		int length = Math.Clamp(end - start + 1, 1, textLength - start);
		return (start, length);
	}

	public void Stop()
	{
		_generation++;
		_paused = false;
		try {
			_player.Pause();
			// Dropping the source ends playback of the item.
			_player.Source = null;
		} catch {
		}
	}

	public void Pause()
	{
		// Only the item of the current generation can be paused.
		if (_playing != _generation) {
			return;
		}

		try {
			_player.Pause();
			_paused = true;
		} catch {
		}
	}

	public void Resume()
	{
		if (_playing != _generation) {
			return;
		}

		try {
			_player.Play();
			_paused = false;
		} catch {
		}
	}

	public void Dispose()
	{
		Stop();
		try {
			_player.Dispose();
		} catch {
		}

		try {
			_synth.Dispose();
		} catch {
		}
	}
}
