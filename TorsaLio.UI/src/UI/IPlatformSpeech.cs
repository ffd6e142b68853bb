namespace TorsaLio.UI;

/// <summary>
/// A device's own text-to-speech voice, handed over by the shell through App.PlatformSpeech
/// (a phone, for example). Speak returns the id that WordSpoken, Finished and Failed then carry.
/// </summary>
public interface IPlatformSpeech : IDisposable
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

    int Speak(string text);
    void Stop();
    void Pause();
    void Resume();
}
