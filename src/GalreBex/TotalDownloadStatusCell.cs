/*
 * Draws a bar that shows overall download progress: device storage on the left half, downloaded
 * bytes on the right half, and a percentage centred in the cell. The constructor sizes fonts and
 * margins from the given height and places the labels with constraints relative to the parent.
 * UpdatePercentage keeps the latest fraction and byte total, formats them, and posts the label
 * changes to the main thread.
 */
using Microsoft.Maui.Controls.Compatibility;

namespace GalreBex
{
    /// <summary>
    /// A cell containing download progress for all tiles.
    /// </summary>
    public class TotalDownloadStatusCell : Microsoft.Maui.Controls.Compatibility.RelativeLayout
    {
        /// <summary>
        /// Label containing the aggregated percentage.
        /// </summary>
        Label PercentLabel;

        /// <summary>
        /// Label containing the downloaded amount.
        /// </summary>
        Label DownloadedLabel;

        /// <summary>
        /// Label containing the storage text.
        /// </summary>
        Label StorageUsedLabel;

        /// <summary>
        /// The height of the cell, used to size the labels.
        /// </summary>
        int ViewHeight;

        /// <summary>
        /// The cached percentage value, to reduce redundant percentage reset events.
        /// </summary>
        double CurrentPercentage;

        /// <summary>
        /// Total bytes in the download.
        /// </summary>
        public long TotalBites { get; set; }

        /// <summary>
        /// Creates a new cell to hold the overall app percentage progress.
        /// </summary>
        public TotalDownloadStatusCell(int size)
        {
            // ViewHeight sets every label size. For a size of 70, the percent font is 70*.9/7 = 9
            // with a width of 63, and the side labels get a margin of 70/15, about 4.67.
            ViewHeight = size;
            this.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.VerticalOptions = LayoutOptions.FillAndExpand;
            this.BackgroundColor = App.model.Colors.ActionBarBackground;
            this.HeightRequest = ViewHeight;

            PercentLabel = new Label
            {
                Text = "Calculating...",
                TextColor = App.model.Colors.ActionBarText,
                FontSize = (ViewHeight)*.9/7,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
                FontFamily = AppSettings.defaultFont,
                WidthRequest = (ViewHeight*.9),
                BackgroundColor = Colors.Transparent
            };

            // ViewHeight/10 is integer division, so the font size truncates: a height of 75 gives
            // 7, not 7.5.
            DownloadedLabel = new Label
            {
                Text = "Downloaded\nCalculating...",
                TextColor = App.model.Colors.ActionBarText,
                FontSize = ViewHeight/10,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
                FontFamily = AppSettings.defaultFont,
                Margin = new Thickness((double)ViewHeight / 15),
                BackgroundColor = Colors.Transparent
            };
            StorageUsedLabel = new Label
            {
                Text =  "Device Storage\nCalculating",
                TextColor = App.model.Colors.ActionBarText,
                FontSize = ViewHeight/10,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
                FontFamily = AppSettings.defaultFont,
                Margin = new Thickness((double)ViewHeight/15),
                BackgroundColor = Colors.Transparent
            };
            // Subtracting half of the label's own measured width and height centres it in the
            // cell.
            Children.Add(PercentLabel,
                Constraint.RelativeToParent(parent => parent.Width / 2 - PercentLabel.Width / 2),
                Constraint.RelativeToParent(parent => parent.Height / 2 - PercentLabel.Height / 2));
            // The storage label fills the left half at full height, and the downloaded label below
            // starts one unit past the midpoint with the same half width.
            Children.Add(StorageUsedLabel,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent(parent => (parent.Width - 0)/2),
                Constraint.RelativeToParent(parent=> parent.Height));
            Children.Add(DownloadedLabel,
                Constraint.RelativeToParent(parent => (parent.Width/2) + 1),
                Constraint.Constant(0),
                Constraint.RelativeToParent(parent => (parent.Width - 0) / 2),
                Constraint.RelativeToParent(parent => parent.Height));

            // The constraints read the parent's size, so each size change forces a new layout to
            // run them again.
            SizeChanged += (sender, e) =>
            {
                ForceLayout();
            };

        }

        /// <summary>
        /// Updates the percentage label and download progress for the app.
        /// </summary>
        /// <param name="percentage">The aggregated percentage from 0. - 1.</param>
        public void UpdatePercentage(double percentage, long totalBitesToDownload = 0)
        {
            CurrentPercentage = percentage;
            // A zero total keeps the previous TotalBites, so a caller may pass only a fraction
            // once the total is known.
            if (totalBitesToDownload != 0)
            {
                TotalBites = totalBitesToDownload;
            }

            // Rounds to a whole percent: 0.456 gives 46%.
            string percentString = (percentage * 100).ToString("f0") + "%";

            // Downloaded bytes are estimated from the fraction: 0.25 of 400,000,000 gives
            // 100,000,000, and the cast to long drops any fraction.
            string downloaded = StorageService.ConvertBitesToHumanReadable((long)(CurrentPercentage * TotalBites));
            string total = StorageService.ConvertBitesToHumanReadable(TotalBites);
            string labelStr = "Downloaded\n" + downloaded + "/\n" + total;

            // The percent text changes only when the rounded whole percent does, and only then are
            // storage and percent refreshed. The downloaded text is updated on every call.
            if (percentString != PercentLabel.Text)
            {
                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread (() =>
                {
                    StorageUsedLabel.Text = "Device Storage\n" + GetUsedSpaceString();
                    PercentLabel.Text = percentString;
                    DownloadedLabel.Text = labelStr;                    
                });

            }
            else
            {
                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
                {
                    DownloadedLabel.Text = labelStr;
                });
            }
        }

        private string GetUsedSpaceString()
        {
            // If no IStorageService is registered, both values are 0, so the label shows the
            // converted form of 0 for used and total.
            long total = Microsoft.Maui.Controls.DependencyService.Get<IStorageService>()?.GetTotalSpace() ?? 0;
            long free = Microsoft.Maui.Controls.DependencyService.Get<IStorageService>()?.GetFreeSpace() ?? 0;

            // Used space is total minus free: a total of 64,000,000,000 with 20,000,000,000 free
            // gives 44,000,000,000.
            string converted_used = StorageService.ConvertBitesToHumanReadable(total - free);
            string converted_total = StorageService.ConvertBitesToHumanReadable(total);
            return converted_used + "/\n" + converted_total;
        }
    }
}
