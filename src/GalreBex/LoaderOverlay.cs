/*
 * Layers an activity indicator over a content view. Setting Content adds the view and then the
 * indicator to the layout, so the indicator is drawn on top, and IsLoading starts and stops it.
 */
namespace GalreBex;

public class LoaderOverlay : AbsoluteLayout
{
    public View Content
    {
        get
        {
            return _Content;
        }
        set
        {
            SetView(value);
        }
    }

    public bool IsLoading
    {
        get
        {
            return ActivityIndicator.IsRunning;
        }
        set
        {
            ActivityIndicator.IsRunning = value;
        }
    }

    private ActivityIndicator ActivityIndicator;
    private View _Content;
   
    public LoaderOverlay()
    {
        Initialize();
    }

    public LoaderOverlay(View content)
    {
        // Initialize has to run first, because SetView adds the indicator that Initialize creates.
        Initialize();
        SetView(content);
    }

    private void Initialize()
    {
        BackgroundColor = Colors.Transparent;
        ActivityIndicator = new() { HeightRequest = 3 };
    }

    private void SetView(View view)
    {
        _Content = view;
        Children.Add(view);
        Children.Add(ActivityIndicator);

    }
}
