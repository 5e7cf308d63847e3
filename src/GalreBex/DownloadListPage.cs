/*
 * Shows a screen of downloads as two tabs over one grouped list, with an overall progress cell at
 * the bottom. DownloadStatusManager collects the content tiles that have a linked resource and
 * groups them by download status in Downloads. It subscribes once per resource to StatusChanged,
 * so it can move that resource's tiles between groups and recompute the overall percentage for the
 * TotalDownloadStatusCell. DownloadListPage passes a status predicate to Downloads.Filter when a
 * tab is chosen, and calls Release on the manager once the page loses its parent. Each
 * DownloadCell shows one tile's name, status, percent and progress bar, and listens to its
 * resource's events only while it is on screen.
 */
using System;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Layouts;

using RelativeLayout = Microsoft.Maui.Controls.Compatibility.RelativeLayout;
using Constraint = Microsoft.Maui.Controls.Compatibility.Constraint;

namespace GalreBex
{
    /// <summary>
    /// A list row for one Tile, built entirely in the constructor; the tile is taken from
    /// BindingContext and its resource's progress and status events drive the labels and bar.
    /// </summary>
    public class DownloadCell : ViewCell
    {
        public ProgressBar progBar;
        public Label nameLabel;
        public Label percentLabel;
        public Label statusLabel;
        public StackLayout textDetailStack;
        /// <summary>
        /// Assigned only on a binding context change while still null; later changes leave it
        /// pointing at the first tile.
        /// </summary>
        public Tile tile;

        public DownloadCell() : base()
        {
            progBar = new ProgressBar();

            nameLabel = new Label
            {
                FontFamily = AppSettings.defaultFont,
                FontSize = 18,
                TextColor = App.model.Colors.ListPageText,
            };

            percentLabel = new Label
            {
                FontFamily = AppSettings.defaultFont,
                FontSize = 10,
                TextColor = App.model.Colors.ListPageText,
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalTextAlignment = TextAlignment.End
            };

            statusLabel = new Label
            {

                FontFamily = AppSettings.defaultFont,
                FontSize = 10,
                TextColor = App.model.Colors.ListPageText,

                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.End,
            };

            // One row and one column, so both labels share a single cell; status is aligned to the
            // start and percent to the end, which puts them at opposite ends of the same line.
            var statusLayout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition()
                    {
                        Height = new GridLength(1, GridUnitType.Star)
                    }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition()
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    }
                },
                Children =
                {
                   {statusLabel},
                   {percentLabel}
                }

            };

            // Stacks the name, the status/percent line and the progress bar vertically, centred in
            // the row.
            textDetailStack = new StackLayout
            {
                Padding = new Thickness(15, 0),
                Spacing = 3,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children =
                    {
                        nameLabel,
                        statusLayout,
                        progBar
                    },
            };
            var cellLayout = new StackLayout
            {
                BackgroundColor = App.model.Colors.ListPageBackground,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { textDetailStack },
                Padding = new Thickness(10, 5, 10, 5),
                Spacing = 0
            };

            View = cellLayout;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The cast sits outside the try, so a context that is not a Tile throws from here. A
            // null context leaves tile null, the member access below throws and is logged, and the
            // next change tries again.
            if (tile == null)
            {
                tile = (Tile)BindingContext;


                try
                {
                    double prog = tile.LinkedContent.BlobResource.DownloadPercentage;
                    // DownloadPercentage is a fraction, the same value the bar takes. For example
                    // 0.456 gives 45.6, which "f0" rounds to "46%".
                    string progressStr = (prog * 100).ToString("f0") + "%";
                    string statusStr = tile.LinkedContent.BlobResource.FileDownloadStatus.ToString();

                    nameLabel.Text = tile.title;
                    statusLabel.Text = statusStr;
                    progBar.Progress = prog;
                    percentLabel.Text = progressStr;
                    // The handlers are also added in OnAppearing, which removes them first, so
                    // each event reaches this cell once.
                    tile.LinkedContent.BlobResource.ProgressChanged += UpdateProgress;
                    tile.LinkedContent.BlobResource.StatusChanged += UpdateStatus;
                } catch (Exception ex)
                {
                    Logger.Debug(ex, "DEBUG");
                }

            }
        }


        /// <summary>
        /// Raised once per status change of this cell's resource. On Completed the handler removes
        /// itself, while UpdateProgress stays attached until the cell disappears.
        /// </summary>
        void UpdateStatus(object sender, DownloadStatusEventArgs e)
        {
            // If the download is complete, remove the event listener
            if (e.Current == FileDownloadStatus.Completed)
            {
                ((Resource)sender).StatusChanged -= UpdateStatus;
            }
            // Then update the status label
            Device.BeginInvokeOnMainThread(() =>
            {
                statusLabel.Text = e.Current.ToString();
            });
        }

        /// <summary>
        /// Reads the percentage from the sender resource rather than from the event args, so the
        /// bar and label always reflect the resource's current value.
        /// </summary>
        void UpdateProgress(object sender, DownloadPercentageEventArgs e)
        {
            Resource resource = (Resource)sender;
            try
            {
                double percentage = resource.DownloadPercentage;
                string percentStr = (percentage * 100).ToString("f0") + "%";

                // Stopping any running animation first keeps rapid progress events from stacking
                // animations; each new value is animated to over 250 ms at a linear rate.
                progBar.CancelAnimations();
                progBar.ProgressTo(percentage, 250, Easing.Linear);
                Device.BeginInvokeOnMainThread(() =>
                {
                    percentLabel.Text = percentStr;
                });
            }
            catch (Exception ex)
            {
                // Failures here are logged at information level and the last shown progress
                // remains.
                Logger.Information(ex, "INFORMATION");
            }
        }


        /// <summary>
        /// Detaching while off screen means scrolled-away cells receive no resource events.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (tile != null)
            {
                tile.LinkedContent.BlobResource.ProgressChanged -= UpdateProgress;
                tile.LinkedContent.BlobResource.StatusChanged -= UpdateStatus;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (tile != null)
            {
                // Events were not received while hidden, so the labels and bar are refreshed from
                // the resource's current state before listening again.
                double prog = tile.LinkedContent.BlobResource.DownloadPercentage;
                string progressStr = (prog * 100).ToString("f0") + "%";
                string statusStr = tile.LinkedContent.BlobResource.FileDownloadStatus.ToString();

                statusLabel.Text = statusStr;
                progBar.Progress = prog;
                percentLabel.Text = progressStr;
                // Re-adding also restores UpdateStatus after it removed itself on Completed.
                tile.LinkedContent.BlobResource.ProgressChanged -= UpdateProgress;
                tile.LinkedContent.BlobResource.StatusChanged -= UpdateStatus;
                tile.LinkedContent.BlobResource.ProgressChanged += UpdateProgress;
                tile.LinkedContent.BlobResource.StatusChanged += UpdateStatus;
            }
        }
    }

    /// <summary>
    /// A Button with no added members; the page creates its two tabs as this type and casts click
    /// senders to it.
    /// </summary>
    public class TabButton : Button
    {
        public TabButton() : base()
        {

        }

    }


    public class DownloadListPage : ListPage
    {
        /// <summary>
        /// Written only inside the main-thread action queued by the CurrentlyOpenTab setter.
        /// </summary>
        private TabButton _CurrentlyOpenTab;
        private Microsoft.Maui.Controls.Compatibility.StackLayout PageLayout { get; set; }
        private RelativeLayout Tabs { get; set; }
        private Microsoft.Maui.Controls.Compatibility.StackLayout ListViewStack { get; set; }
        private TotalDownloadStatusCell StatusHeader { get; set; }
        private DownloadStatusManager StatusManager { get; set; }
        private TabButton DownloadsTab { get; set; }
        private TabButton CompletedTab { get; set; }
        private ResultListView<Tile> DownloadsListView { get; set; }
        private ResultListView<Tile> CompletedListView { get; set; }
        private TabButton CurrentlyOpenTab
        {
            get => _CurrentlyOpenTab;
            // The field changes only when the queued action runs, so the getter still returns the
            // previous tab until then.
            set
            {
                if (_CurrentlyOpenTab != value)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Null on the first set from the constructor, when there is no previous
                        // tab to restyle.
                        if (_CurrentlyOpenTab != null)
                        {
                            _CurrentlyOpenTab.BackgroundColor = App.model.Colors.DefaultInactive;
                            _CurrentlyOpenTab.TextColor = App.model.Colors.DefaultText;
                        }
                        
                        // The chosen tab takes the active colours and the previous one the
                        // inactive colours, matching the initial styles given to the two buttons.
                        value.BackgroundColor = App.model.Colors.DefaultBackground;
                        value.TextColor = App.model.Colors.DefaultActive;

                        _CurrentlyOpenTab = value;
                    });
                }
            }
        }

        public DownloadListPage() : base()
        {
            this.Title = "Downloads";

            NavigationPage.SetBackButtonTitle(this, "");

            // Each list row becomes a DownloadCell whose BindingContext is a Tile from Downloads.
            DataTemplate cellTemplate = new DataTemplate(typeof(DownloadCell));

            int tileHeight = 110;
            StatusHeader = new TotalDownloadStatusCell(tileHeight);
            // Constructing the manager fills Downloads and subscribes to every tile's resource, so
            // the page must later reach Release through OnParentSet.
            StatusManager = new DownloadStatusManager(StatusHeader);

            // Styled active at creation because the constructor opens this tab first.
            DownloadsTab = new TabButton
            {
                Text = "Downloading",
                TextColor = App.model.Colors.DefaultActive,
                BackgroundColor = App.model.Colors.DefaultBackground,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                CornerRadius = 0,
                BorderWidth = 0,
                FontFamily = AppSettings.defaultFont
            };
            DownloadsTab.Clicked += TabSelected;

            CompletedTab = new TabButton
            {
                Text = "Completed",
                TextColor = App.model.Colors.DefaultText,
                BackgroundColor = App.model.Colors.DefaultInactive,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                CornerRadius = 0,
                BorderWidth = 0,
                FontFamily = AppSettings.defaultFont
            };
            CompletedTab.Clicked += TabSelected;

            // A 45-high strip where each button takes half the width and the full height. For a
            // width of 400, Downloading spans x 0 to 200 and Completed x 200 to 400.
            Tabs = new RelativeLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.Transparent,
                HeightRequest = 45
            };
            Tabs.Children.Add(
               DownloadsTab,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width * .5;
                }),
                Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Height;
                 })
            );
            Tabs.Children.Add(
                CompletedTab,
                Constraint.RelativeToParent((parent) =>
                    {
                        return parent.Width * .5;
                    }),
                Constraint.Constant(0),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width * .5;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height;
                })
            );

            // Grouping is enabled with a HiddenDataTemplate group header. ItemsSource is set later
            // in FilterList, not here.
            DownloadsListView = new ResultListView<Tile>
            {
                HasUnevenRows = true,
                GroupHeaderTemplate = new DataTemplate(typeof(HiddenDataTemplate)),
                IsGroupingEnabled = true,
                ItemTemplate = cellTemplate,
                SeparatorVisibility = SeparatorVisibility.None,
                RowHeight = 80,
                Margin = new Thickness(0),
                BackgroundColor = App.model.Colors.ListPageBackground,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            ListViewStack = new Microsoft.Maui.Controls.Compatibility.StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    DownloadsListView
                }
            };

            // The tabs come first, then the list, which fills the remaining height, with the
            // status header last at the bottom.
            PageLayout = new Microsoft.Maui.Controls.Compatibility.StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    Tabs, 
                    ListViewStack,
                    StatusHeader
                },
                Spacing = 0
            };

            this.Content = PageLayout;

            // Opens with the Downloading tab and shows every tile whose status is not Completed.
            CurrentlyOpenTab = DownloadsTab;
            FilterList((t) => { return !t.Equals(FileDownloadStatus.Completed); });
        }


        /// <summary>
        /// Picks the filter by the button's Text, so the case strings must match the Text set in
        /// the constructor. Any other text only changes the tab styling.
        /// </summary>
        void TabSelected(object sender, EventArgs e)
        {
            TabButton selectedTab = (TabButton)sender;
            if (CurrentlyOpenTab == selectedTab) return;

            CurrentlyOpenTab = selectedTab;

            switch (selectedTab.Text)
            {
                case "Downloading":
                    FilterList((t) => { return !t.Equals(FileDownloadStatus.Completed); });
                    break;
                case "Completed":
                    FilterList((t) => { return t.Equals(FileDownloadStatus.Completed); });
                    break;
            }
        }

        /// <summary>
        /// Applies the status predicate to the shared Downloads collection rather than building a
        /// new list, so both tabs show the same collection filtered differently.
        /// </summary>
        void FilterList(Func<FileDownloadStatus, bool> shouldShow)
        {
            try
            {
                // The filter and ItemsSource assignment run on the main thread, as they change what
                // the list shows. Both callers are on the main thread, where the action runs at
                // once, so an exception thrown inside it reaches the catch below.
                Device.BeginInvokeOnMainThread(() =>
                {
                    StatusManager.Downloads.Filter(shouldShow);
                    // ItemsSource is assigned only the first time; after that, filtering the same
                    // collection updates the view.
                    if (DownloadsListView.ItemsSource != StatusManager.Downloads)
                        DownloadsListView.ItemsSource = StatusManager.Downloads;
                });
            }
            catch (Exception ex)
            {
                // On failure the error is logged, the page is popped and an alert is shown.
                Logger.Error(ex, "DownloadListPage -> FilterList(): The Brackley Bug has struck again!!!");
                NavHelper.GoBack(true);
                NavHelper.DisplayAlert("Error", "An error occurred on the downloads page, please try again later.", "OK");
            }
        }


        protected override void OnAppearing()
        {
            // Records the navigation before the base class handles appearing.
            NavHelper.TrackNavigation(this);

            base.OnAppearing();
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // A page taken off the navigation stack is not shown again.
            if (Parent == null)
                StatusManager.Release();
        }

        /// <summary>
        /// Pops this page through NavHelper.GoBack(true), the same call made on the FilterList
        /// error path.
        /// </summary>
        private void TriggerBack()
        {
            NavHelper.GoBack(true);
        }
    }

    // The goal here is to algorithmically target and distribute resource information to
    // 1) Individual Cells as they appear/disappear whilst scrolling
    // 2) The status bar info area at the top
    // By minimizing the analysis required for #2, we save a ton of resources vs. having each cell run an observer pattern
    public class DownloadStatusManager
    {
        // This dictionary maps resources to tiles, so we only have to call a download for each resource once
        // We then update all tiles corresponding to each resource as the download status changes
        Dictionary<Resource, List<Tile>> ResourceTileCache { get; set; }

        /// <summary>
        /// Kept so Release can unsubscribe from the same resources the constructor subscribed to.
        /// </summary>
        readonly IEnumerable<Tile> ContentTiles;
        /// <summary>
        /// Guards the initial fill in the constructor.
        /// </summary>
        object ModifyLock;

        /// <summary>
        /// Groups tiles by GetStatus, mapped through AggregateStatus, into the four listed groups:
        /// Completed, Downloading, Queued and Failed.
        /// </summary>
        public GroupedObservableCollection<FileDownloadStatus, Tile> Downloads;
        TotalDownloadStatusCell StatusTracker { get; set; }

        public DownloadStatusManager(TotalDownloadStatusCell statusTracker)
        {
            // Store a reference to the status tracker cell
            StatusTracker = statusTracker ?? throw new ArgumentNullException("statusTracker");

            // This should NEVER return null, and instead should return an empty list
            ContentTiles = App.model.GetContentTiles(false);

            ResourceTileCache = new Dictionary<Resource, List<Tile>>();

            // Instantiate our download collection
            Downloads = new GroupedObservableCollection<FileDownloadStatus, Tile>(GetStatus, AggregateStatus,
                    new FileDownloadStatus[] { FileDownloadStatus.Completed, FileDownloadStatus.Downloading, FileDownloadStatus.Queued, FileDownloadStatus.Failed });

            ModifyLock = new Object();

            lock (ModifyLock)
            {
                // Tiles without linked content or a resource are skipped. Tiles sharing a resource
                // go into one cache list, but each tile is added to Downloads. For example, t1 and
                // t2 on resource A plus t3 on B give {A:[t1,t2], B:[t3]}, two TriggerMove
                // subscriptions, A.bites + B.bites in the total and three rows.
                foreach (Tile tile in ContentTiles)
                {
                    Resource r = tile.LinkedContent?.BlobResource;
                    if (r != null)
                    {
                        if (!ResourceTileCache.TryGetValue(r, out List<Tile> tileList))
                        {
                            tileList = new List<Tile>();
                            ResourceTileCache.Add(r, tileList);

                            // The total is only added to here, once per resource.
                            statusTracker.TotalBites += r.bites;
                            // Subscribing once per resource means TriggerMove moves that resource's
                            // whole tile list once.
                            r.StatusChanged += TriggerMove;
                        }
                        tileList.Add(tile);
                        Downloads.Add(tile);
                    }
                }
            }

            // Sets the starting overall percentage before any status event, passing 0 as the
            // second argument just as TriggerMove does.
            StatusTracker.UpdatePercentage(CalculatePercentage(), 0);
        }

        // Release our listeners on the Downloads to prevent memory leaks
        public void Release()
        {
            // Called when the page leaves the navigation stack. While the resources still hold
            // TriggerMove, they keep this manager, its page and its cells reachable.
            foreach (Tile tile in ContentTiles)
                if (tile.LinkedContent?.BlobResource != null)
                    tile.LinkedContent.BlobResource.StatusChanged -= TriggerMove;
        }

        // Converts the state of the download to a different state if neccesary
        FileDownloadStatus AggregateStatus(FileDownloadStatus status)
        {
            // (Unzipping -> Downloading)
            if (status == FileDownloadStatus.Unzipping)
                return FileDownloadStatus.Downloading;

            return status;
        }

        /// <summary>
        /// The key selector for Downloads. The constructor adds only tiles that have a resource, so
        /// the chain here is populated.
        /// </summary>
        FileDownloadStatus GetStatus(Tile t)
        {
            return t.LinkedContent.BlobResource.FileDownloadStatus;
        }

        // Once a resource fires a status update, we can update our status metrics
        protected void TriggerMove(object sender, DownloadStatusEventArgs e)
        {
            // Only cached resources are subscribed, so the lookup returns the tile list built in
            // the constructor. Every tile sharing that resource moves together from the Previous
            // group to the Current one.
            Resource res = (Resource)sender;
            ResourceTileCache.TryGetValue(res, out List<Tile> tiles);
            Downloads.MoveRange(tiles, e.Previous, e.Current);

            // The overall figure is recomputed on status changes only; progress events do not
            // reach this manager.
            StatusTracker.UpdatePercentage(CalculatePercentage(), 0);
        }


        // Calculate the percentage from our resource cache, since it has everything we need
        double CalculatePercentage()
        {
            // Averages over distinct resources, not tiles. Downloading and Paused add their
            // fraction, Unzipping and Completed add 1, and Available and Queued add 0. For
            // example, Downloading at 0.5 plus one Completed and one Queued gives 1.5 / 3 = 0.5.
            double percentage = 0;

            int count = 0;
            foreach (KeyValuePair<Resource, List<Tile>> keyvalue in ResourceTileCache)
            {
                switch (keyvalue.Key.FileDownloadStatus)
                {
                    case FileDownloadStatus.Downloading:
                        percentage += keyvalue.Key.DownloadPercentage;
                        count++;
                        break;
                    case FileDownloadStatus.Paused:
                        percentage += keyvalue.Key.DownloadPercentage;
                        count++;
                        break;
                    case FileDownloadStatus.Unzipping:
                        percentage += 1;
                        count++;
                        break;
                    case FileDownloadStatus.Completed:
                        percentage += 1;
                        count++;
                        break;
                    // Any status not listed here, such as Failed, is left out of both the sum and
                    // the count.
                    case FileDownloadStatus.Available:
                    case FileDownloadStatus.Queued:
                        count++;
                        break;
                }
            }

            // If count == 0 there are no downloads so set percentage to whatever you'd like
            return (count == 0) ? 1.0 : (percentage / count);
        }
    }

}
