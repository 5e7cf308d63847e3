/*
 * Shows download progress for a tile's content as a status label, a percent label and an animated
 * bar, and exposes completion as an awaitable task. A ProgressNotifier reports percentages,
 * UpdateProgress animates the bar toward them on the main thread, and the bar's own Progress
 * changes refresh the percent text. When the bar's task finishes, OnComplete detaches both
 * handlers and awaits the notifier. It then either warns about failed resources or pauses briefly,
 * and LoadTask ends only after that. Refresh swaps the tile and rebuilds the view, which ties the
 * load task to the new bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using Microsoft.Maui;
using LordeBex.ViewModels.CustomModels;

namespace GalreBex
{
    public class ContentLoadPage : AbsoluteLayout, ITileView
    {
        /// <summary>
        /// Milliseconds OnComplete waits after a download with no failures, so the completed state
        /// stays visible before LoadTask ends.
        /// </summary>
        private const int COMPLETE_WAIT_TIME = 500;

        public Tile DisplayedTile { get; set; }
        public string TileAction => "LOADER";

        public bool Bounces { get; set; }

        ExtendedProgressBar ProgBar;
        Label StatusLabel;
        Label PercentLabel;
        StackLayout InnerContent;

        public IEnumerable<IDownloadable> Reportables { get; private set; }
        public ProgressNotifier Notifier;
        /// <summary>
        /// Reads the current bar, so after Refresh rebuilds the view it reports on the new bar's
        /// task.
        /// </summary>
        public bool IsCompleted => this.ProgBar.Task.IsCompleted;

        public Task LoadTask { get; set; }

        // ITileView Implementation
        public string DisplayTitle => this.DisplayedTile.DisplayTitle;
        public bool ShowFavouriteTool => false;
        public bool ShowNavBar => true;
        public bool RefreshEnabled => false;

        /// <summary>
        /// Builds a notifier from the tile, then chains to the other constructors. DisplayedTile is
        /// assigned only after the notifier is started and the view is built, so it is still null
        /// while InitalizeView runs.
        /// </summary>
        public ContentLoadPage(Tile tile)
            : this(
                    new ProgressNotifier(
                        true,
                        tile
                    ),
                    tile) { }

        public ContentLoadPage(ProgressNotifier progressNotifier, Tile tile)
            : this(progressNotifier)
        {
            this.DisplayedTile = tile;
        }

        /// <summary>
        /// The notifier is started before InitalizeView, which reads its DownloadPercentage and
        /// subscribes to its ProgressChanged event.
        /// </summary>
        public ContentLoadPage(ProgressNotifier progressNotifier)
        {
            this.Notifier = progressNotifier;
            this.Notifier.Start();

            this.InitalizeView();
        }

        private void InitalizeView()
        {
            InnerContent = new StackLayout
            {
                BackgroundColor = App.model.Colors.DefaultBackground,
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(25, 0),
                Spacing = 5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };

            #region non-designer layout
            ProgBar = new ExtendedProgressBar
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            PercentLabel = new Label
            {
                Text = "0%",
                TextColor = App.model.Colors.ListPageText,
                HorizontalTextAlignment = TextAlignment.End,
            };

            StatusLabel = new Label
            {
                Text = "Downloading...",
                TextColor = App.model.Colors.ListPageText,
            };

            // Font settings are queued onto the main thread, so they may take effect after the
            // labels have been added below.
            Device.BeginInvokeOnMainThread(() =>
            {
                PercentLabel.FontFamily = AppSettings.defaultFont;
                PercentLabel.FontSize = 10;
                StatusLabel.FontFamily = AppSettings.defaultFont;
                StatusLabel.FontSize = 18;
            });

            InnerContent.Children.Add(StatusLabel);
            InnerContent.Children.Add(PercentLabel);
            InnerContent.Children.Add(ProgBar);
            #endregion

            this.BackgroundColor = App.model.Colors.DefaultBackground;
            this.Children.Add(InnerContent);

            // initalize load status
            this.UpdateProgress();

            // The percent text follows the bar's animated Progress rather than the notifier
            // directly, so the label and the bar stay in step.
            this.ProgBar.PropertyChanged += this.OnProgressChanged;

            this.SetLoadTask();

            // Only an unfinished bar is subscribed to further updates. A bar that has already
            // completed was synced once by the UpdateProgress call above.
            if (this.IsCompleted == false)
            {
                this.Notifier.ProgressChanged += this.UpdateProgress;
            }
        }

        private void SetLoadTask()
        {
            // ProgBar is always set by this point, so the check matters only for a bar whose Task
            // is null. In that case OnComplete runs at once on the thread pool.
            if (this.ProgBar?.Task != null)
            {
                this.LoadTask = this.ProgBar.Task.ContinueWith((t) =>
                {
                    // Blocks the continuation until OnComplete, including any alert, has finished,
                    // so LoadTask completes only after it.
                    OnComplete().Wait();
                    return;
                });
            }
            else
            {
                this.LoadTask = Task.Run(OnComplete);
            }
        }

        /// <summary>
        /// Always unhooks the old notifier. A new notifier is built only when the tile has
        /// downloadables; otherwise the old one is reused. The view is rebuilt either way,
        /// replacing the bar and labels, and InitalizeView ties the load task to the new bar.
        /// </summary>
        public Task Refresh(Tile newTile)
        {
            this.DisplayedTile = newTile;
            this.Reportables = newTile.GetContentDownloadables();

            this.Notifier.ProgressChanged -= this.UpdateProgress;

            if (this.Reportables.Any())
            {
                this.Notifier = new ProgressNotifier(
                    true,
                    this.Reportables,
                    new IDownloadable[0]
                );
            }

            // Only the content stack is swapped and the page itself stays. InitalizeView adds the
            // fresh stack and assigns a new LoadTask.
            this.Children.Remove(this.InnerContent);
            this.InitalizeView();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Optional parameters let the same method act as the ProgressChanged handler and as a
        /// plain call for the initial sync. DownloadPercentage is read when the queued action runs,
        /// not when the event fires.
        /// </summary>
        private void UpdateProgress(object sender = null, DownloadPercentageEventArgs e = null)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                this.ProgBar.ProgressTo(this.Notifier.DownloadPercentage);
                return;
            });
        }

        /// <summary>
        /// Ignores every property except Progress and copies the bar's ProgressString into the
        /// percent label.
        /// </summary>
        private void OnProgressChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Progress")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.PercentLabel.Text = this.ProgBar.ProgressString;
                    return;
                });
            }
        }

        /// <summary>
        /// Handlers are detached first so that no late progress event moves the bar or the label
        /// after completion. Awaiting the notifier waits for its own completion before
        /// FailedResources is read. The warning text depends on tileAction: LINKTOCONTENT tiles get
        /// a could-not-be-downloaded message, and all other tiles get a may-display-incorrectly
        /// one.
        /// </summary>
        private async Task OnComplete()
        {
            this.ProgBar.PropertyChanged -= this.OnProgressChanged;
            this.Notifier.ProgressChanged -= this.UpdateProgress;

            Device.BeginInvokeOnMainThread(() =>
            {
                this.StatusLabel.Text = "Completed";
                return;
            });

            await this.Notifier;

            if (this.Notifier.FailedResources.Any())
            {
                var alertText = "";
                if (this.DisplayedTile.tileAction == "LINKTOCONTENT")
                {
                    alertText += "The requested content could not be"
                                + " downloaded.\n"
                                + "\nPlease try again shortly.";
                }
                else
                {
                    alertText += "Not all required files were downloaded,"
                                + " the page may not be displayed correctly.\n"
                                + "\nPlease try again shortly.";
                }

                await NavHelper.DisplayBlockingAlert(
                    "Warning",
                    alertText,
                    "OK"
                );
            }
            else
            {
                await Task.Delay(COMPLETE_WAIT_TIME);
            }
        }

        /// <summary>
        /// Makes the page itself awaitable. Awaiting a ContentLoadPage waits for LoadTask, which
        /// includes OnComplete.
        /// </summary>
        public TaskAwaiter GetAwaiter()
        {
            return this.LoadTask.GetAwaiter();
        }
    }
}
