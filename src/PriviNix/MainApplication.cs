using System;
using Android.Runtime;
using LordeBex;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace PriviNix
{
    /// <summary>
    /// The Android application (declared in AndroidManifest.xml): it creates the MauiApp.
    /// </summary>
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
