/*
 * Shows a thin loading bar whose image slides from just left of the bar to past its right edge,
 * over and over, while it runs. Setting IsRunning to true starts the loop, or defers the start
 * until the layout gives the bar a width. Setting it to false clears that deferral and cancels the
 * loop's token source. The loop runs on the main thread. It shows the bar on its first pass and
 * hides it again when the loop ends or throws.
 */
namespace GalreBex;

public class ActivityBar : Microsoft.Maui.Controls.AbsoluteLayout
{
    #region Variables
    Task Animation;
    Microsoft.Maui.Controls.Image Indicator;
    CancellationTokenSource Canceller;
    /// <summary>
    /// Set when a start is asked for before the bar has a width; OnSizeAllocated clears it and
    /// retries the start.
    /// </summary>
    bool StartOnLayout = false;

    #endregion

    public ActivityBar()
    {
        Animation = Task.CompletedTask;
        HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
        VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Start;
        BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
        IsClippedToBounds = true;
        IsVisible = false;

        Indicator = new Microsoft.Maui.Controls.Image()
        {
            VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            Aspect = Microsoft.Maui.Aspect.AspectFill,
            Source = AppSettings.AssetPath + "load_bar_color.png",
            IsVisible = true
        };

        Children.Add(Indicator);
    }

    public bool IsRunning
    {
        // Running means a start waits for layout, or a canceller exists and has not been
        // cancelled; before the first start the value is false.
        get => StartOnLayout || Canceller?.IsCancellationRequested == false;
        set
        {
            if (value != IsRunning)
            {
                if (value)
                    StartAnimations();
                else
                    Stop();
            }
        }
    }

    #region Instance Functions

    void StartAnimations()
    {
        // With no width yet, the step size would be zero and the bar would have nowhere to slide,
        // so the start waits for layout.
        if (Width <= 0)
        {
            StartOnLayout = true;
        }
        else if (Animation.IsCompleted || Canceller.IsCancellationRequested)
        {
            // Reached only when the last loop has finished or been cancelled, so two loops never
            // run together. Before the first start, Animation is already completed, so the null
            // Canceller is never read.
            Canceller = new();
            Animation = Animate(Canceller);
        }
    }

    Task Animate(CancellationTokenSource canceller) => Device.RunOnMainThread(async () =>
    {
        try
        {
            await Task.Delay(500);
            double CurrentX = 0;
            int StepTime = 33;
            // Integer division gives 700 / 33 = 21 steps. With a width of 420, each 33 ms tick
            // moves the image 20 px, so a pass takes about 700 ms plus the image's own width.
            double StepSize = Width / (700 / StepTime);

            while (!canceller.IsCancellationRequested)
            {
                // Each pass restarts with the image fully hidden off the left edge.
                CurrentX = -Indicator.Width;

                await Indicator.TranslateTo(-Indicator.Width, 0, 0);

                // The bar only becomes visible after the 500 ms delay. A stop within that time
                // therefore never shows it.
                if (!IsVisible && Width > 0)
                    IsVisible = true;

                // This inner loop does not check the token, so a stop takes effect only after the
                // image passes the right edge.
                while (CurrentX < Width)
                {
                    CurrentX += StepSize;
                    await Indicator.TranslateTo(CurrentX, 0, 0, Microsoft.Maui.Easing.Linear);

                    await Task.Delay(StepTime);
                }
            }
        }
        catch (Exception e) { Logger.Information(e); }

        // Runs after a normal exit and after a caught exception alike.
        IsVisible = false;

    });

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        if (Width > 0 && StartOnLayout)
        {
            StartOnLayout = false;
            StartAnimations();
        }
    }

    void Stop()
    {
        StartOnLayout = false;
        // Cancel makes IsRunning false at once; the loop notices at its next outer check.
        Canceller?.Cancel();
    }

    #endregion
}
