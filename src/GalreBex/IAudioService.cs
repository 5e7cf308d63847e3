namespace GalreBex
{
    /// <summary>
    /// The phone's audio player (implemented by the platform project).
    /// </summary>
    public interface IAudioService
    {
        bool DuckOthers { get; set; }
        bool PlayInBackground { get; set; }
        GalreBex.Utilities.AudioService.IAudioFile Load(string url);
    }
}

namespace GalreBex.Utilities.AudioService
{
    /// <summary>
    /// A loaded audio file; position and duration in seconds, volume 0-100.
    /// </summary>
    public interface IAudioFile : IDisposable
    {
        string FileName { get; }
        bool IsPlaying { get; }
        double Position { get; }
        double Duration { get; }
        bool IsPaused { get; }
        bool IsRepeating { get; }
        int Volume { get; }
        void Play();
        void Pause();
        void Stop();
        void Restart();
        void ToggleRepeat();
        void SetVolume(int percent);
        void Seek(double seconds);
    }
}
