// It provides a nice quasi-progress bar that fakes progress over time, if requested.

using System;
using System.Timers;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Timer = System.Timers.Timer;

namespace GalreBex;
/// <summary>
/// Derived from ProgressBar; it can be awaited directly, and Task completes when the bar is full.
/// </summary>
public class ExtendedProgressBar : ProgressBar, IDisposable
{
    /// <summary>
    /// Fallback frame length in milliseconds, used until at least one interval between manual
    /// updates has been measured.
    /// </summary>
    private const int MANUAL_FRAME_TIME = 2000;
    private const int AUTO_FRAME_TIME = 50;
    private const int GRADIENT_CONTROL = 300;

    private readonly double Asymptote = 0.8;

    private int FakeUpdateCount = 0;
    private bool Paused = false;
    private bool _ManualControl;

    private TaskCompletionSource<bool> Tcs;

    private Task? CurrentAnimation;
    private Timer? Updater;

    private double UserPercentage = 0;
    private double FakedPercentage = 0;

    private int ManualUpdateCount = 0;
    private DateTime LastUpdateTime = DateTime.MinValue;
    private double TotalFrameTime = 0;
    public int updates = 0;

    /// <summary>
    /// Only the switch to manual takes effect; setting false is ignored, so once manual the bar
    /// never returns to timer-driven faking.
    /// </summary>
    private bool ManualControl
    {
        get => _ManualControl;
        set
        {
            if (_ManualControl != value && value == true)
            {
                _ManualControl = value;

                if (Updater != null)
                {
                    Updater.Stop();
                    Updater.Elapsed -= UpdateFrame;
                    Updater.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// While the user value is below 1, manual mode scales it into the room left above the faked
    /// value, so faked 0.4 and user 0.5 give 0.7; in auto mode the getter also stores the faked
    /// value as a side effect.
    /// </summary>
    private double Percentage =>
        UserPercentage < 1
            ? ManualControl
                ? FakedPercentage + (1 - FakedPercentage) * UserPercentage
                : FakedPercentage = Asymptote * FakeUpdateCount / (GRADIENT_CONTROL + FakeUpdateCount)
            : UserPercentage;

    public Task Task => Tcs.Task;
    /// <summary>
    /// Rounded to whole percent, so 0.456 shows as "46%".
    /// </summary>
    public string ProgressString => (Progress * 100).ToString("f0") + "%";

    public ExtendedProgressBar()
    {
        ManualControl = true;

        Initialize();
    }

    /// <summary>
    /// The limit is in whole percent; only values above 100 are rejected.
    /// </summary>
    public ExtendedProgressBar(int FakedPercentageLimit)
    {
        if (FakedPercentageLimit > 100)
        {
            throw new ArgumentException("FakedPercentageLimit must be a less than or equal to 100.");
        }

        Asymptote = (double)FakedPercentageLimit / 100;
        Initialize();
    }

    public ExtendedProgressBar(double FakedPercentageLimit)
    {
        if (FakedPercentageLimit > 0.99)
        {
            throw new ArgumentException("FakedPercentageLimit must be a less than or equal to 1.0.");
        }

        Asymptote = FakedPercentageLimit;
        Initialize();
    }

    private void Initialize()
    {
        Tcs = new TaskCompletionSource<bool>();
        Updater = new Timer
        {
            Interval = AUTO_FRAME_TIME,
            AutoReset = true,
        };
        Updater.Elapsed += UpdateFrame;
    }

    private void UpdateFrame(object? sender, EventArgs args)
    {
        FakeUpdateCount++;
        CurrentAnimation = ProgressTo(Percentage, AUTO_FRAME_TIME, Easing.Linear);
    }

    private double AverageFrameTime => TotalFrameTime > 0
        ? TotalFrameTime / ManualUpdateCount
        : MANUAL_FRAME_TIME;

    public Task ProgressTo(double goalPercentage)
    {
        // A completion value before any earlier update jumps straight to full over a fixed half
        // second, with no timing history.
        if (goalPercentage >= 1 && LastUpdateTime == DateTime.MinValue)
        {
            CurrentAnimation = ProgressTo(1, 500);
        }
        else
        {
            var Now = DateTime.UtcNow;

            // The first call only records a timestamp; timing starts with the second call, which
            // also switches to manual control.
            if (LastUpdateTime != DateTime.MinValue)
            {
                ManualControl = true;

                TotalFrameTime += (Now - LastUpdateTime).TotalMilliseconds;
                ManualUpdateCount++;
            }

            LastUpdateTime = Now;
            UserPercentage = goalPercentage;

            if (ManualControl)
            {
                // Animating 20% longer than the average gap between updates keeps the bar moving
                // until the next value arrives.
                double Duration = AverageFrameTime * 1.2;

                // Stopping the animation prevents strange behavior when new values are provided while
                // the progress bar is still animating. It can cause a startup delay for the next animation.
                this.CancelAnimations();
                CurrentAnimation = ProgressTo(Percentage, (uint)Duration, Easing.Linear);
            }
        }

        _ = Task.Run(CheckCompletion);
        // An auto bar given its first value before any timer tick has no animation yet.
        return CurrentAnimation ?? Task.CompletedTask;
    }

    public Task ProgressTo(double goalPercentage, uint specificFrameTime)
    {
        ManualControl = true;

        // Clears the timing history, so the next ProgressTo(double) is treated as a first update.
        LastUpdateTime = DateTime.MinValue;
        TotalFrameTime = 0;
        ManualUpdateCount = 0;

        UserPercentage = goalPercentage;
        this.CancelAnimations();
        CurrentAnimation = ProgressTo(Percentage, specificFrameTime, Easing.Linear);

        _ = Task.Run(CheckCompletion);
        return CurrentAnimation;
    }

    /// <summary>
    /// A bar not on screen (no handler) has nothing to animate it: it takes the value at once.
    /// </summary>
    public new Task<bool> ProgressTo(double value, uint length, Easing easing)
    {
        if (Handler != null)
            return base.ProgressTo(value, length, easing);
        Progress = value;
        return Task.FromResult(true);
    }

    public void Start()
    {
        if (!ManualControl)
        {
            Updater.Start();
        }
    }

    public void Stop()
    {
        if (ManualControl)
        {
            this.CancelAnimations();
        }
        else
        {
            ManualControl = true;
        }
    }

    public void Play()
    {
        if (!ManualControl && Paused)
        {
            Updater.Enabled = true;
            Paused = false;
        }
    }

    public void Pause()
    {
        if (!ManualControl && !Paused)
        {
            Paused = true;
            Updater.Enabled = false;
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Completes Task only once the effective percentage reaches 1, and only after the running
    /// animation ends.
    /// </summary>
    private async Task CheckCompletion()
    {
        // Doing this back-to-back check ensures we're pulling in the Percentage and not the FakedPercentage
        if (Percentage >= 1)
        {
            await CurrentAnimation;
            Tcs.TrySetResult(true);
        }
    }

    /// <summary>
    /// Awaiting the bar before any progress has been given fills it over half a second so the await
    /// does not hang.
    /// </summary>
    public TaskAwaiter GetAwaiter()
    {
        // In the event ProgressTo hasn't been called yet to kick the task off,
        // Call it here to wait for it to be called... which will call it
        if (CurrentAnimation == null)
        {
            ProgressTo(1, 500);
        }

        return Task.GetAwaiter();
    }
}
