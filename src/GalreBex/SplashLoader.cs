/*
 * Builds the startup splash page with a logo, version and platform labels, a progress bar and a
 * status line, and lets other code drive it through static methods that raise static events. The
 * constructor subscribes this page's handlers: UpdateText changes the status line and resumes the
 * bar, Pause pauses it, and InjectLoadBar hands over the ProgressNotifier that feeds the bar.
 * CompletionTask waits for the bar's task and then runs OnComplete, which detaches the handlers
 * and either warns about failed resources or pauses for a second. Awaiting the page waits for this
 * task.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using RelativeLayout = Microsoft.Maui.Controls.Compatibility.RelativeLayout;
using Constraint = Microsoft.Maui.Controls.Compatibility.Constraint;

namespace GalreBex
{
    public class SplashLoader : ContentPage
    {
        /// <summary>
        /// Milliseconds OnComplete waits when nothing failed, before CompletionTask ends.
        /// </summary>
        private const int COMPLETE_WAIT_TIME = 1000;

        /// <summary>
        /// These events are static, so callers need no reference to the page. Every SplashLoader
        /// constructed adds its own handlers to them.
        /// </summary>
        public static event EventHandler<CurrentWorkTextEventArgs> WorkTextUpdated;
        public static event EventHandler<DownloadBarEventArgs> LoadBarReady;
        public static event EventHandler<EventArgs> LoadPaused;

        public Task CompletionTask;
        private Label WorkText;
        ProgressNotifier Notifier;

        private ExtendedProgressBar DownloadBar;

        private Task CurrentAnimation;

        public SplashLoader ()
        {
            RelativeLayout layout = new RelativeLayout();

            this.BackgroundColor = ColorManager.SplashBackground;

            var logo = new Image()
            {
                Source = ImageSource.FromFile(AppSettings.AssetPath + "splashscreen_logo.png"),
                HeightRequest = 163,
                WidthRequest = 240,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // Centres the logo. The constraints read logo.Width and logo.Height, which are known
            // only after measuring, so the re-layout hook on the next line is needed.
            layout.Children.Add(
                logo,
                Constraint.RelativeToParent(parent => parent.Width / 2 - logo.Width / 2),
                Constraint.RelativeToParent(parent => parent.Height / 2 - logo.Height / 2));

            GalreBex.SplashLoader.UpdateConstraintsBasedOnWidth(layout, logo);

            var version = new Label()
            {
                Text = $"Version {AppSettings.AppVersion} (2.0.3)",
                FontFamily = AppSettings.defaultFont,
                FontSize = 8,
                TextColor = ColorManager.SplashText
            };

            layout.Children.Add(version,
                Constraint.RelativeToParent(parent => parent.Width / 2 - version.Width / 2),
                Constraint.RelativeToParent(parent => parent.Height - version.Height - 20));

            var platformLabel = new Label()
            {
                Text = "Powered by Mimetra",
                FontFamily = AppSettings.defaultFont,
                FontSize = 12,
                TextColor = ColorManager.SplashText
            };

            // Places the platform label directly above the version label, whose top edge is 20
            // units above the version label's height from the bottom.
            layout.Children.Add(platformLabel,
                Constraint.RelativeToParent(parent => parent.Width / 2 - platformLabel.Width / 2),
                Constraint.RelativeToParent(parent => version.Y - platformLabel.Height));

            GalreBex.SplashLoader.UpdateConstraintsBasedOnWidth(layout, platformLabel);

            DownloadBar = new ExtendedProgressBar(80);

            // The bar is half the parent's width and is centred between the logo's bottom and a
            // point 10 units above the platform label's height. With a parent height of 800, a
            // logo height of 163, a label height of 20 and a bar height of 10, logoBottom is 481.5
            // and platformLabelTop is 770, so the bar's Y is 481.5 + 144.25 - 5 = 620.75.
            layout.Children.Add(DownloadBar,
                Constraint.RelativeToParent((parent) => parent.Width / 2 - DownloadBar.Width / 2),
                Constraint.RelativeToParent((parent) =>
                {
                    var logoBottom = parent.Height / 2 + logo.Height / 2;
                    var platformLabelTop = parent.Height - platformLabel.Height - 10;

                    return logoBottom + (platformLabelTop - logoBottom) * 0.5 - DownloadBar.Height / 2;
                }),
                Constraint.RelativeToParent((parent) => parent.Width * 0.5));

            GalreBex.SplashLoader.UpdateConstraintsBasedOnWidth(layout, DownloadBar);

            this.WorkText = new Label()
            {
                Text = "Initializing",
                FontFamily = AppSettings.defaultFont,
                FontSize = 12,
                TextColor = ColorManager.SplashText,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Sits 8 units below the bar and spans the full width with its text centred.
            layout.Children.Add(this.WorkText,
                Constraint.RelativeToParent((parent) => parent.Width / 2 - this.WorkText.Width / 2),
                Constraint.RelativeToParent((parent) => this.DownloadBar.Y + this.DownloadBar.Height + 8),
                Constraint.RelativeToParent((parent) => parent.Width));

            WorkTextUpdated += UpdateWorkText;
            LoadPaused += PauseLoadBar;
            LoadBarReady += UpdateLoadBar;
            // Runs on the thread pool and blocks there first until the bar's task finishes, then
            // until OnComplete, including any alert, is done.
            CompletionTask = Task.Run(() => {
                DownloadBar.Task.Wait();
                OnComplete().Wait();
                return;
            });

            this.Content = layout;
        }

        /// <summary>
        /// The bar is started only once the page is shown, not in the constructor.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            DownloadBar.Start();
        }

        private Task ProgressTo(double value)
        {
            CurrentAnimation = DownloadBar.ProgressTo(value);
            return CurrentAnimation;
        }

        public void PauseLoadBar (object sender, EventArgs eventArgs)
        {
            Device.BeginInvokeOnMainThread(DownloadBar.Pause);
        }

        /// <summary>
        /// Each text update also resumes the bar, undoing any earlier Pause.
        /// </summary>
        public void UpdateWorkText(object sender, CurrentWorkTextEventArgs eventArgs)
        {
            Device.BeginInvokeOnMainThread(() => {
                DownloadBar.Play();
                this.WorkText.Text = eventArgs.NewWorkText;
                return;
            });
        }

        /// <summary>
        /// Replaces the notifier that OnComplete later reads. A notifier that has already completed
        /// is not subscribed, but the direct UpdateProgress call still moves the bar to its current
        /// percentage.
        /// </summary>
        public void UpdateLoadBar(object sender, DownloadBarEventArgs eventArgs)
        {
            this.Notifier = eventArgs.Notifier;
            if (!this.Notifier.IsCompleted) {
                this.Notifier.ProgressChanged += this.UpdateProgress;
            }
            this.UpdateProgress();
        }

        /// <summary>
        /// Injects a freshly started notifier built with no arguments through the normal
        /// InjectLoadBar path, so the bar follows that notifier from then on.
        /// </summary>
        public static void ForceComplete()
        {
            var notifier = new ProgressNotifier();
            notifier.Start();
            SplashLoader.InjectLoadBar(notifier);
        }

        /// <summary>
        /// DownloadPercentage is read when the queued action runs on the main thread. The default
        /// parameters let the method be called with no arguments.
        /// </summary>
        private void UpdateProgress(object sender = null, EventArgs e = null)
        {
            Device.BeginInvokeOnMainThread(() => this.ProgressTo(this.Notifier.DownloadPercentage));
        }

        public static void UpdateText(string newText)
        {
            WorkTextUpdated?.Invoke(null, new CurrentWorkTextEventArgs(newText));
        }

        public static void InjectLoadBar(ProgressNotifier progressNotifier)
        {
            LoadBarReady?.Invoke(null, new DownloadBarEventArgs(progressNotifier));
        }

        public static void Pause()
        {
            LoadPaused?.Invoke(null, new EventArgs());
        }

        /// <summary>
        /// Relative constraints use the sizes known when they are evaluated. Forcing a layout
        /// whenever the view's width or height changes re-runs them with the measured size. This is
        /// applied to the logo, the platform label and the bar.
        /// </summary>
        public static void UpdateConstraintsBasedOnWidth(RelativeLayout layout, View view)
        {
            view.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Width) || e.PropertyName == nameof(Height))
                {
                    // Force layout update
                    layout.ForceLayout();
                }
            };
        }

        /// <summary>
        /// LoadPaused and LoadBarReady are detached first, but WorkTextUpdated stays attached until
        /// the end, so the Opening App text raised here still reaches this page. Notifier is
        /// assigned only in UpdateLoadBar, so a notifier must have been injected before the bar
        /// finishes.
        /// </summary>
        private async Task OnComplete()
        {
            LoadPaused -= PauseLoadBar;
            LoadBarReady -= UpdateLoadBar;

            SplashLoader.UpdateText("Opening App");

            if (this.Notifier.FailedResources.Any())
            {
                var alertText = "";
                alertText += "Not all required files were downloaded,"
                           + " the page may not displayed correctly.\n"
                           + "\nPlease try again shortly.";

                await NavHelper.DisplayBlockingAlert("Warning", alertText, "OK");
            }
            else
            {
                await Task.Delay(COMPLETE_WAIT_TIME);
            }

            WorkTextUpdated -= UpdateWorkText;
        }

        /// <summary>
        /// Lets callers await the page itself, which waits on CompletionTask.
        /// </summary>
        public TaskAwaiter GetAwaiter()
        {
            return this.CompletionTask.GetAwaiter();
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the back button cannot leave the
        /// splash page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }

    
}
