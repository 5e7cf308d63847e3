// Stands in for MAUI's Android-only surface (Microsoft.Maui.Core/Controls/Essentials for net-android) on plain net10.0:
// Platform.CurrentActivity, a handler's Context, Color.ToPlatform(), MauiApplication, MauiAppCompatActivity,
// AndroidLifecycle.OnActivityResult, the compatibility renderers NavigationPageRenderer and TextCellRenderer, and the
// named font sizes (Device.GetNamedSize) that MAUI's Android controls register.
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;

// In the global namespace so the members are found wherever they are called, as MAUI's own members are.
public static class MauiAndroidExtensions
{
    static Activity currentActivity;

    extension(Microsoft.Maui.ApplicationModel.Platform)
    {
        public static Activity CurrentActivity
        {
            get => currentActivity;
            set => currentActivity = value;
        }
    }

    // MAUI's handler Context on Android: the activity its views live in (the application context before there is one).
    extension(ElementHandler handler)
    {
        public Context Context => (Context)currentActivity ?? Android.App.Application.Context;
    }
}

namespace Microsoft.Maui.Platform
{
    public static class AndroidColorExtensions
    {
        public static global::Android.Graphics.Color ToPlatform(this Microsoft.Maui.Graphics.Color color)
        {
            color.ToRgba(out byte r, out byte g, out byte b, out byte a);
            return new global::Android.Graphics.Color(r, g, b, a);
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : global::Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
        {
            Current = this;
            IPlatformApplication.Current = this;
        }

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Microsoft.Maui.Controls.DependencyService.Register<Microsoft.Maui.Controls.Internals.IFontNamedSizeService, NamedSizes>();
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    sealed class NamedSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 16,
            NamedSize.Large => 22,
            _ => 14,
        };
    }

    public class MauiAppCompatActivity : Activity
    {
        // The app's window, created from the application when the activity is created.
        public IWindow MauiWindow { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = this;
            base.OnCreate(savedInstanceState);
            var app = IPlatformApplication.Current;
            MauiWindow = app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        }

        // The window follows the activity's lifecycle as MAUI's Android lifecycle events make it (App.OnSleep / App.OnResume).
        protected override void OnPause() => MauiWindow?.Deactivated();

        protected override void OnStop() => MauiWindow?.Stopped();

        protected override void OnRestart() => MauiWindow?.Resumed();

        protected override void OnResume() => MauiWindow?.Activated();

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            IPlatformApplication.Current?.Services.GetService<ILifecycleEventService>()?.InvokeEvents<AndroidLifecycle.OnActivityResult>(nameof(AndroidLifecycle.OnActivityResult), del => del(this, requestCode, resultCode, data));
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public static class AndroidLifecycle
    {
        public delegate void OnActivityResult(Activity activity, int requestCode, Result resultCode, Intent data);
    }

    public interface IAndroidLifecycleBuilder : ILifecycleBuilder
    {
    }

    public static class AndroidLifecycleExtensions
    {
        public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
        {
            configureDelegate?.Invoke(new AndroidLifecycleBuilder(builder));
            return builder;
        }

        public static IAndroidLifecycleBuilder OnActivityResult(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnActivityResult del)
        {
            lifecycle.AddEvent(nameof(AndroidLifecycle.OnActivityResult), del);
            return lifecycle;
        }

        sealed class AndroidLifecycleBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
        {
            public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
        }
    }
}

namespace Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat
{
    // A handler for NavigationPage: Element is its page; OnLayout runs when the page is arranged, as Android lays out the view.
    public class NavigationPageRenderer : ViewHandler<NavigationPage, global::Android.Views.ViewGroup>
    {
        /// <summary>
        /// The context argument is ignored here; the platform view is built from the handler's
        /// Context, which is the current activity or, before there is one, the application context.
        /// </summary>
        public NavigationPageRenderer(global::Android.Content.Context context) : base(ViewMapper)
        {
        }

        public NavigationPage Element => ((IElementHandler)this).VirtualView as NavigationPage;

        protected override global::Android.Views.ViewGroup CreatePlatformView() => new global::Android.Views.ViewGroup(this.Context);

        public override void SetVirtualView(IView view)
        {
            var old = Element;
            base.SetVirtualView(view);
            if (old != VirtualView)
            {
                if (old != null)
                {
                    old.PropertyChanged -= ElementPropertyChanged;
                }
                VirtualView.PropertyChanged += ElementPropertyChanged;
                OnElementChanged(new ElementChangedEventArgs<NavigationPage>(old, VirtualView));
            }
        }

        public override void PlatformArrange(Rect frame)
        {
            var changed = frame != arranged;
            arranged = frame;
            OnLayout(changed, (int)frame.Left, (int)frame.Top, (int)frame.Right, (int)frame.Bottom);
        }

        Rect arranged;

        void ElementPropertyChanged(object sender, PropertyChangedEventArgs e) => OnElementPropertyChanged(sender, e);

        protected virtual void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        protected virtual void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }
    }
}

namespace Microsoft.Maui.Controls.Handlers.Compatibility
{
    // The handler for TextCell: its platform view is the cell view GetCellCore makes.
    public class TextCellRenderer : ElementHandler<Cell, global::Android.Views.View>
    {
        public TextCellRenderer() : base(ElementMapper, null)
        {
        }

        protected override global::Android.Views.View CreatePlatformElement() => GetCellCore(VirtualView, null, null, this.Context);

        // A vertical layout with the cell's Text and Detail.
        protected virtual global::Android.Views.View GetCellCore(Cell item, global::Android.Views.View convertView, global::Android.Views.ViewGroup parent, global::Android.Content.Context context)
        {
            var cell = (TextCell)item;
            var view = new global::Android.Widget.LinearLayout(context) { Orientation = global::Android.Widget.Orientation.Vertical };
            view.AddView(new global::Android.Widget.TextView(context) { Text = cell.Text });
            view.AddView(new global::Android.Widget.TextView(context) { Text = cell.Detail });
            return view;
        }
    }
}
