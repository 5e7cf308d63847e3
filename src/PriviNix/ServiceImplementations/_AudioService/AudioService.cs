/*
 * Creates and tracks playable audio files and pauses them while the app sleeps. Load wraps a URL
 * in a LocalAudioFile and keeps it in LoadedFiles until that file raises Disposed. On
 * App.Sleeping, unless PlayInBackground is set, playing files are paused and queued in
 * ToResumePlaying, and a one-shot App.Resuming handler plays them again and empties the queue.
 * Dispose unhooks the sleep handler and drops every tracked reference.
 */
using Android.Content;
using Android.Media;
using System;
using System.Collections.Generic;
using GalreBex;

namespace PriviNix.ServiceImplementations._AudioService
{
    public class AudioService : IAudioService, IDisposable
    {

        private readonly Context LocalContext;
        private readonly AudioManager AudioManager;

        private readonly List<LocalAudioFile> LoadedFiles;

        /// <summary>
        /// Files paused by OnAppSleep that OnAppResume will start again.
        /// </summary>
        private readonly List<LocalAudioFile> ToResumePlaying;

        private bool _DuckOthers;
        public bool DuckOthers 
        { 
            get => _DuckOthers;
            set
            {
                _DuckOthers = value;
            }
        }


        /// <summary>
        /// Read at each sleep, so a change takes effect on the next App.Sleeping event.
        /// </summary>
        public bool _PlayInBackground;
        public bool PlayInBackground
        {
            get => _PlayInBackground;
            set
            {
                _PlayInBackground = value;
            }
        }


        public AudioService()
        {
            LoadedFiles = new List<LocalAudioFile>();
            ToResumePlaying = new List<LocalAudioFile>();
            LocalContext = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            App.Sleeping += OnAppSleep;
        }

        public GalreBex.Utilities.AudioService.IAudioFile Load(string url)
        {
            var player = new LocalAudioFile(url);
            player.Disposed += OnPlayerDisposed;
            LoadedFiles.Add(player);
            return player;
        }

        /// <summary>
        /// The Resuming handler is attached once per sleep that pauses playback and is detached
        /// when it runs.
        /// </summary>
        private void OnAppSleep(object sender, EventArgs args)
        {
            if (!_PlayInBackground)
            {
                foreach (var player in LoadedFiles)
                {
                    if (player.IsPlaying)
                    {
                        player.Pause();
                        ToResumePlaying.Add(player);
                    }
                }
                App.Resuming += OnAppResume;
            }
        }

        private void OnAppResume(object sender, EventArgs args)
        {
            // Detaching first makes the handler run once per sleep.
            App.Resuming -= OnAppResume;
            // Walks backwards so RemoveAt(i) never shifts entries not yet visited.
            for (int i = ToResumePlaying.Count - 1; i >= 0; i--)
            {
                ToResumePlaying[i].Play();
                ToResumePlaying.RemoveAt(i);
            }
        }

        private void OnPlayerDisposed(object sender, EventArgs args)
        {
            var player = sender as LocalAudioFile;
            player.Disposed -= OnPlayerDisposed;
            LoadedFiles.Remove(player);
            // Also drops the file from the resume queue so a disposed file is never played on
            // resume.
            ToResumePlaying.Remove(player);
        }

        /// <summary>
        /// You'll probably never need to call this function - you didn't add a Dispose call to your App.xaml.cs did you?
        /// </summary>
        public void Dispose()
        {
            // Loaded files are only forgotten here, not disposed, and their Disposed handlers stay
            // attached.
            App.Sleeping -= OnAppSleep;
            LoadedFiles.Clear();
            ToResumePlaying.Clear();
        }


    }


}
