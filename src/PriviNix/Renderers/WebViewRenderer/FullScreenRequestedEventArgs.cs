/*
 * Carries the view a page asks to show full screen to EnterFullscreenRequested subscribers.
 */
using System;
using Android.Views;

namespace PriviNix.Renderers.WebViewRenderer
{
	public class FullScreenRequestedEventArgs : EventArgs
	{
		public View View { get; }

		public FullScreenRequestedEventArgs(View view)
		{
			View = view;
		}
	}
}
