// Stands in for Mono.Android's Android.Views, Android.Widget, Android.Graphics(.Drawables), Android.Text and Android.Resource:
// a plain view tree (ids, parents, children, padding, visibility, scrolling) and window flags as real bit operations.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;

namespace Android
{
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Content = 16908290;
        }
    }
}

namespace Android.Views
{
    public class ContextThemeWrapper : Context
    {
        public ContextThemeWrapper()
        {
        }

        /// <summary>
        /// Both arguments are ignored, whereas Android wraps the given context and applies the
        /// theme.
        /// </summary>
        public ContextThemeWrapper(Context context, int themeResId)
        {
        }
    }

    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        /// <summary>
        /// Defaults to 0, whereas Android's default is NO_ID (-1), so FindViewById(0) matches any
        /// view that was never given an id.
        /// </summary>
        public int Id { get; set; }
        public ViewGroup Parent { get; internal set; }
        public ViewStates Visibility { get; set; }
        public int MinimumHeight { get; private set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ScrollX { get; private set; }
        public int ScrollY { get; private set; }

        public event EventHandler ScrollChange;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            (PaddingLeft, PaddingTop, PaddingRight, PaddingBottom) = (left, top, right, bottom);
        }

        public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;

        /// <summary>
        /// Empty body, so the color is not kept, whereas Android replaces the view's background.
        /// </summary>
        public virtual void SetBackgroundColor(Color color)
        {
        }

        public void ScrollTo(int x, int y)
        {
            (ScrollX, ScrollY) = (x, y);
            // Raised on every call, even when the offsets are unchanged, whereas Android reports a
            // scroll change only when they differ.
            ScrollChange?.Invoke(this, EventArgs.Empty);
        }

        public virtual View FindViewById(int id) => Id == id ? this : null;

        // Called by the parent (here: whoever lays the view out) with the new bounds.
        public void Layout(int l, int t, int r, int b)
        {
            // Only a size change counts as changed, and the position is not kept, whereas Android
            // also treats a moved frame as changed.
            var changed = Width != r - l || Height != b - t;
            (Width, Height) = (r - l, b - t);
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public void AddView(View child)
        {
            // A child that already has a parent is added again and re-parented, whereas Android
            // throws IllegalStateException.
            children.Add(child);
            child.Parent = this;
        }

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public void RemoveViewAt(int index)
        {
            children[index].Parent = null;
            children.RemoveAt(index);
        }

        public override View FindViewById(int id) => base.FindViewById(id) ?? children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        Fullscreen = 0x400,
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; set; }
    }

    public class Window : Java.Lang.Object
    {
        public Window(Context context)
        {
            var decor = new ViewGroup(context);
            decor.AddView(new ViewGroup(context) { Id = Resource.Id.Content });
            DecorView = decor;
        }

        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();

        public View DecorView { get; }

        public void AddFlags(WindowManagerFlags flags) => Attributes.Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Attributes.Flags &= ~flags;
    }

    public interface IMenu
    {
        IMenuItem GetItem(int index);
    }

    public interface IMenuItem
    {
        Java.Lang.ICharSequence TitleFormatted { get; }
        Drawable Icon { get; }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }
        public Typeface Typeface { get; set; }
        public Color TextColor { get; private set; }

        public void SetTextColor(Color color) => TextColor = color;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public string Hint { get; set; }
        public InputTypes InputType { get; set; }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ColorFilter ColorFilter { get; private set; }

        public void SetColorFilter(ColorFilter cf) => ColorFilter = cf;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public IMenu Menu { get; set; }
    }
}

namespace Android.Graphics
{
    using Android.Content.Res;

    public readonly struct Color
    {
        public Color(byte r, byte g, byte b, byte a)
        {
            (R, G, B, A) = (r, g, b, a);
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public class Bitmap : Java.Lang.Object
    {
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            SrcAtop = 9,
        }
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
        {
            Color = color;
            Mode = mode;
        }

        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
    }

    public class Typeface : Java.Lang.Object
    {
        public string Asset { get; private set; }

        /// <summary>
        /// Only records the path and never reads the asset, so a missing font goes unnoticed,
        /// whereas Android fails.
        /// </summary>
        public static Typeface CreateFromAsset(AssetManager mgr, string path) => new Typeface { Asset = path };
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public ColorFilter ColorFilter { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 0x1,
        TextVariationPassword = 0x80,
    }
}

// Imported (unused) by CustomWebViewClient.cs.
namespace Android.Text.Style
{
    public class CharacterStyle : Java.Lang.Object
    {
    }
}
