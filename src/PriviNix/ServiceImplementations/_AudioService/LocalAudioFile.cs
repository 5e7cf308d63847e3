/*
 * Plays a local audio file through an Android MediaPlayer and reports state changes through
 * PropertyChanged for data binding. The constructor validates the path and creates the player.
 * Play starts a one-second timer that raises Position changes, and the timer stops when playback
 * completes, when Stop is called, or on Dispose. Pause keeps the current position, while Stop
 * pauses, seeks to zero and runs the same handler as the natural end of the track.
 */
using System;
using System.ComponentModel;

using Android.Media;

using GalreBex.Utilities.AudioService;

using Microsoft.Maui.ApplicationModel;

namespace PriviNix.ServiceImplementations._AudioService
{
    public class LocalAudioFile : IAudioFile, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler Disposed;
        readonly MediaPlayer Player;
        readonly System.Timers.Timer PositionMonitor;


        public string FileName { get; private set; }
        public bool IsPlaying => Player.IsPlaying;
        public double Position => Player.CurrentPosition / 1000.0; // ms -> sec
        public double Duration => Player.Duration / 1000.0; // ms -> sec

        private bool _IsPaused = false;
        public bool IsPaused {
            get => _IsPaused;
            private set
            {
                _IsPaused = value;
                OnPropertyChanged(nameof(IsPaused));
            }
        }

        public bool IsRepeating {
            // Reads and writes MediaPlayer.Looping directly, so the value always reflects the
            // player's own setting.
            get => Player.Looping;
            private set
            {
                Player.Looping = value;
                OnPropertyChanged(nameof(IsRepeating));
            }
        }

        /// <summary>
        /// Current Volume, 0-100
        /// </summary>
        private int _Volume = 0;
        public int Volume { 
            get => _Volume;
            private set
            {
                // Rejects values outside 0-100 before touching the player; a value of 50 becomes a
                // multiplier of 0.5f, applied equally to the left and right channels.
                if (value < 0 || value > 100)
                    throw new ArgumentException("Volume must be between 0 and 100");
                var multiplier = value / 100f;
                Player.SetVolume(multiplier, multiplier);

                _Volume = value;
                OnPropertyChanged(nameof(Volume));
            }
        }

        public LocalAudioFile(string url)
        {
            if (!System.IO.File.Exists(url))
            {
                throw new System.IO.FileNotFoundException($"Could not find file: {url}");
            }

            // A path containing any space is refused even though the file exists.
            if (url.Contains(" "))
            {
                throw new ArgumentException($"Cannot play audio: {url} contains spaces, which is invalid on iOS");
            }

            var uri = Android.Net.Uri.Parse(url);
            var activity = Platform.CurrentActivity;

            // MediaPlayer.Create returns null when it cannot prepare a player from the uri, and
            // that case is reported below as an invalid audio file.
            Player = MediaPlayer.Create(activity, uri);
            if (Player == null)
            {
                throw new ArgumentException($"Cannot play audio: {url} is not a valid audio file");
            }
            // Only the last segment of the path is kept, so /data/song.mp3 yields song.mp3.
            this.FileName = uri.LastPathSegment;

            // Going through the setter sets the player to full volume and raises PropertyChanged
            // once.
            Volume = 100;

            // When the track ends on its own, this handler stops the position timer and clears
            // IsPaused, just as Stop does.
            Player.Completion += OnFinishedPlaying;

            PositionMonitor = new System.Timers.Timer(1000); // 1000ms -> 1s
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so Position
            // notifications may arrive off the UI thread.
            PositionMonitor.Elapsed += OnPositionChanged;
        }

        public void Play()
        {
            // A second Play while already playing does nothing; after Pause, Start resumes from
            // the held position.
            if (IsPlaying)
            {
                return;
            }

            Player.Start();
            IsPaused = false;

            OnStartedPlaying();
        }

        public void Pause()
        {
            // The position timer is not stopped here, so Position notifications keep firing every
            // second while paused.
            Player.Pause();
            IsPaused = true;
        }

        public void Stop()
        {
            Player.Pause();
            // Seek(0) raises a Position change; the completion handler then clears IsPaused and
            // stops the timer, so a stopped file reads as neither playing nor paused.
            Restart();
            OnFinishedPlaying();
        }

        public void Restart()
        {
            Seek(0);
        }

        public void ToggleRepeat()
        {
            IsRepeating = !IsRepeating; 
        }

        public void SetVolume(int percent)
        {
            Volume = percent;
        }

        public void Seek(double seconds)
        {
            if (seconds < 0 || seconds > Duration)
                throw new ArgumentOutOfRangeException($"Cannot seek to {seconds} track duration is {Duration}");

            // Bounds are 0 to Duration inclusive. Seconds become whole milliseconds by truncation,
            // so 2.7505 seeks to 2750.
            Player.SeekTo((int)(seconds * 1000));
            OnPositionChanged();
        }

        public void Dispose()
        {
            // Stop runs first, so the timer is halted and listeners see the final state before the
            // player is released; Disposed fires last.
            Stop();
            Player.Release();
            Player.Dispose();
            PositionMonitor.Dispose();
            Disposed?.Invoke(this, new EventArgs());
        }

        void OnStartedPlaying()
        {
            PositionMonitor.Start();
        }

        void OnPositionChanged(object sender = null, System.Timers.ElapsedEventArgs args = null)
        {
            OnPropertyChanged(nameof(Position));
        }

        void OnFinishedPlaying(object sender = null, EventArgs args = null)
        {
            IsPaused = false;
            // IsPlaying has no setter, so its change is announced here so that listeners re-read
            // Player.IsPlaying.
            OnPropertyChanged(nameof(IsPlaying));
            PositionMonitor.Stop();
        }

        void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
