/*
 * Static wrapper that gets one platform IAudioService from DependencyService in its static
 * constructor, then hands file loading and both playback flags to it.
 */
using Microsoft.Maui.Controls;
using GalreBex.Utilities.AudioService;

namespace GalreBex
{
	public static class AudioService
	{
		private static IAudioService ServiceImplementation { get; set; }

		static AudioService()
		{
			ServiceImplementation = DependencyService.Get<IAudioService>();
		}

		public static IAudioFile LoadAudioFile(string audioFilePath) => ServiceImplementation.Load(audioFilePath);

		/// <summary>
		/// Reads and writes go straight to the platform implementation; no value is kept here.
		/// </summary>
		public static bool DuckOthers {
			get => ServiceImplementation.DuckOthers;
			set => ServiceImplementation.DuckOthers = value; 
		}

		// IMPORTANT: Determines if audio continues playing in background. Not available on all platforms.
		public static bool PlayInBackground {
			get => ServiceImplementation.PlayInBackground;
			set => ServiceImplementation.PlayInBackground = value; 
		}
	}
}
