// The start, as Android does it from the manifest: the application, then the launcher activity and its window. The window gets a
// handler whose services answer the app's alerts, action sheets and prompts through the Dialogs below, as the phone's dialogs would.
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using PriviNix;

namespace Stubs.Device
{
    public static class Launch
    {
        public static MainActivity Activity { get; private set; }
        public static Window Window { get; private set; }
        public static IMauiContext Context { get; private set; }

        /// <summary>Creates MainApplication and MainActivity on the main thread, then runs the window's lifecycle as the platform does.</summary>
        public static Task Start()
        {
            return UiThread.Instance.Run(() =>
            {
                var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                application.OnCreate();
                Activity = new MainActivity();
                Activity.PerformCreate(null);
                Window = (Window)Activity.MauiWindow;
                Context = new MauiContext(new Services(application.Services));
                var handler = new WindowStandIn();
                handler.SetMauiContext(Context);
                Window.Handler = handler;
                ((IWindow)Window).Created();
                ((IWindow)Window).Activated();
                _ = Draw();
            });
        }

        /// <summary>Raised with the screen's text whenever it changes.</summary>
        public static event Action<string> Drawn;

        /// <summary>The phone redraws its screen: the shown pages and web views get their handlers, and a changed screen is reported.</summary>
        static async Task Draw()
        {
            var shown = "";
            while (true)
            {
                var screen = Screen.Render();
                if (screen != shown)
                    Drawn?.Invoke(shown = screen);
                await Task.Delay(200);
            }
        }

        /// <summary>A page being drawn is platform enabled, as on the phone, so its alerts and animations run.</summary>
        public static void Attach(Page page)
        {
            if (page == null || page.Handler != null || Context == null)
                return;
            var handler = new PageStandIn();
            handler.SetMauiContext(Context);
            page.Handler = handler;
        }

        sealed class PageStandIn() : ViewHandler<IView, object>(new PropertyMapper<IView, PageStandIn>())
        {
            protected override object CreatePlatformView() => new object();
        }

        /// <summary>Gives each view of this type its registered handler, as the platform does when it draws the view.</summary>
        public static void Connect(View view)
        {
            if (view.Handler != null || Context == null)
                return;
            var handler = (IViewHandler)Context.Handlers.GetHandler(view.GetType());
            handler.SetMauiContext(Context);
            view.Handler = handler;
        }

        sealed class WindowStandIn() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow, WindowStandIn>())
        {
            protected override object CreatePlatformElement() => new object();
        }

        sealed class Services(IServiceProvider app) : IKeyedServiceProvider
        {
            readonly Microsoft.Maui.Animations.IAnimationManager animations = new Microsoft.Maui.Animations.AnimationManager(new Microsoft.Maui.Animations.Ticker());

            public object GetService(Type serviceType) => serviceType == typeof(Microsoft.Maui.Animations.IAnimationManager) ? animations : app.GetService(serviceType);

            public object GetKeyedService(Type serviceType, object serviceKey) => serviceKey switch
            {
                "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)((_, a) => Dialogs.Show(a.Title, a.Message, a.Accept, a.Cancel).ContinueWith(t => t.Result == a.Accept)),
                "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)((_, a) => Dialogs.Show(a.Title, null, new[] { a.Destruction }.Concat(a.Buttons).Append(a.Cancel).ToArray())),
                "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string>>)((_, a) => Dialogs.Show(a.Title, a.Message, a.Accept, a.Cancel).ContinueWith(t => t.Result == a.Accept ? Dialogs.Typed : null)),
                _ => (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
            };

            public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
                GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
        }
    }

    /// <summary>The phone's dialogs: the open one waits until a button is chosen.</summary>
    public static class Dialogs
    {
        public sealed record Dialog(string Title, string Message, string[] Buttons, TaskCompletionSource<string> Answer);

        static readonly List<Dialog> open = new List<Dialog>();
        public static event Action<Dialog> Opened;
        /// <summary>Text typed into an open prompt.</summary>
        public static string Typed { get; set; }

        public static Dialog Current { get { lock (open) return open.LastOrDefault(); } }

        public static Task<string> Show(string title, string message, params string[] buttons)
        {
            var dialog = new Dialog(title, message, buttons.Where(b => !string.IsNullOrEmpty(b)).ToArray(), new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));
            lock (open) open.Add(dialog);
            Opened?.Invoke(dialog);
            return dialog.Answer.Task;
        }

        /// <summary>Chooses a button of the open dialog.</summary>
        public static void Answer(string button)
        {
            var dialog = Current ?? throw new InvalidOperationException("No dialog is open");
            lock (open) open.Remove(dialog);
            dialog.Answer.TrySetResult(button);
        }
    }
}
