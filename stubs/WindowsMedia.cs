// Stand-in for the Windows Runtime speech and playback types (Windows.Foundation,
// Windows.Media.*) that Speech.cs's WinRtSpeaker calls. They exist only on Windows 10 and
// later through the Windows SDK projection, which this cross-platform build does not
// reference. Only the members the speaker calls are declared; making a synthesizer or a
// player throws PlatformNotSupportedException, which Speakers.CreateNewer catches, so the
// other platforms take their own speakers (Speech Dispatcher, say, SAPI).
#pragma warning disable CS0067 // events that the stand-in never raises

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal static class WinRtStandIn
    {
        public static PlatformNotSupportedException Missing(string what) =>
            new($"{what} is part of the Windows Runtime, which this build does not reach.");
    }
}

namespace Windows.Foundation.Collections
{
    public enum CollectionChange { Reset = 0, ItemInserted = 1 }

    public interface IVectorChangedEventArgs
    {
        CollectionChange CollectionChange { get; }
        uint Index { get; }
    }
}

namespace Windows.Media.SpeechSynthesis
{
    using Windows.Foundation;
    using Windows.Media.Core;

    public sealed class VoiceInformation
    {
        public string DisplayName { get; init; } = "";
        public string Language { get; init; } = "";
    }

    public sealed class SpeechSynthesizerOptions
    {
        public bool IncludeWordBoundaryMetadata { get; set; }
        public bool IncludeSentenceBoundaryMetadata { get; set; }
        public double SpeakingRate { get; set; } = 1;
    }

    public sealed class SpeechSynthesisStream : IDisposable
    {
        public IReadOnlyList<TimedMetadataTrack> TimedMetadataTracks { get; } = Array.Empty<TimedMetadataTrack>();
        public string ContentType { get; } = "audio/wav";
        public void Dispose() { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        /// <summary>
        /// Making a synthesizer always throws in this stub, unlike Windows, where it gives a
        /// synthesizer with the system's default voice.
        /// </summary>
        public SpeechSynthesizer() => throw WinRtStandIn.Missing("SpeechSynthesizer");
        /// <summary>
        /// AllVoices throws here, where Windows lists the installed voices.
        /// </summary>
        public static IReadOnlyList<VoiceInformation> AllVoices => throw WinRtStandIn.Missing("SpeechSynthesizer.AllVoices");
        public SpeechSynthesizerOptions Options { get; } = new();
        public VoiceInformation? Voice { get; set; }
        public Task<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text) =>
            throw WinRtStandIn.Missing("SpeechSynthesizer.SynthesizeTextToStreamAsync");
        public void Dispose() { }
    }
}

namespace Windows.Media.Core
{
    using Windows.Foundation;
    using Windows.Media.SpeechSynthesis;

    public interface IMediaCue
    {
        TimeSpan StartTime { get; }
    }

    public sealed class SpeechCue : IMediaCue
    {
        public TimeSpan StartTime { get; set; }
        public int? StartPositionInInput { get; set; }
        public int? EndPositionInInput { get; set; }
    }

    public sealed class MediaCueEventArgs
    {
        public IMediaCue? Cue { get; init; }
    }

    public enum TimedMetadataTrackPresentationMode { ApplicationPresented = 2 }

    public sealed class TimedMetadataTrack
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public IReadOnlyList<IMediaCue> Cues { get; } = Array.Empty<IMediaCue>();
        public event TypedEventHandler<TimedMetadataTrack, MediaCueEventArgs>? CueEntered;
    }

    public sealed class MediaSource
    {
        public static MediaSource CreateFromStream(SpeechSynthesisStream stream, string contentType) =>
            throw WinRtStandIn.Missing("MediaSource");
    }
}

namespace Windows.Media.Playback
{
    using System.Collections;
    using Windows.Foundation;
    using Windows.Foundation.Collections;
    using Windows.Media.Core;

    public enum MediaPlayerAudioCategory { Speech = 9 }

    public enum MediaPlayerError { Unknown = 0, Aborted = 1, NetworkError = 2, DecodingError = 3, SourceNotSupported = 4 }

    public sealed class MediaPlayerFailedEventArgs
    {
        public MediaPlayerError Error { get; init; }
        public string? ErrorMessage { get; init; }
    }

    public sealed class MediaPlaybackTimedMetadataTrackList : IReadOnlyList<TimedMetadataTrack>
    {
        private readonly List<TimedMetadataTrack> _tracks = new();
        public TimedMetadataTrack this[int index] => _tracks[index];
        public int Count => _tracks.Count;
        public void SetPresentationMode(uint index, TimedMetadataTrackPresentationMode value) { }
        public IEnumerator<TimedMetadataTrack> GetEnumerator() => _tracks.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MediaPlaybackItem
    {
        public MediaPlaybackItem(MediaSource source) => throw WinRtStandIn.Missing("MediaPlaybackItem");
        public MediaPlaybackTimedMetadataTrackList TimedMetadataTracks { get; } = new();
        public event TypedEventHandler<MediaPlaybackItem, IVectorChangedEventArgs>? TimedMetadataTracksChanged;
    }

    public sealed class MediaPlayer : IDisposable
    {
        /// <summary>
        /// Making a player throws here, unlike Windows, where it gives a working player;
        /// MediaPlaybackItem's constructor above throws too, and Play and Pause do nothing.
        /// </summary>
        public MediaPlayer() => throw WinRtStandIn.Missing("MediaPlayer");
        public bool AutoPlay { get; set; }
        public MediaPlayerAudioCategory AudioCategory { get; set; }
        public MediaPlaybackItem? Source { get; set; }
        public event TypedEventHandler<MediaPlayer, object>? MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? MediaFailed;
        public void Play() { }
        public void Pause() { }
        public void Dispose() { }
    }
}
