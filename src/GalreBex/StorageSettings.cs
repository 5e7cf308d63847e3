/*
 * Shows device storage use in a progress row and offers to delete downloaded content. A
 * System.Timers.Timer polls StorageService every three seconds off the UI thread, and display
 * changes are marshalled back with BeginInvokeOnMainThread. Polling stops itself once the used
 * figure stops changing. Clearing the cache pauses polling, deletes each content tile's blob,
 * restarts polling and waits for downloads to be re-evaluated.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using System.Timers;

using Microsoft.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalreBex
{
	public class StorageSettings: SettingsSubSection
    {
        ProgressCell UsedStorage;
        readonly ButtonCell ClearCachedContent;
        System.Timers.Timer Updater;

        int NoProgressCount;
        /// <summary>
        /// Starts at -1 so the first reading always differs and is shown.
        /// </summary>
        long ShownBytes = -1;

        public StorageSettings() : base()
        {
            Title = "Storage";

            // The progress maximum is the total space at construction and is not updated later.
            UsedStorage = new ProgressCell(StorageService.GetTotalSpace())
            {
                Name = "Available storage",
                MaxValueString = "",
                CurrentValueString = "Calculating...",
                CurrentValue = 0
            };

            // Runs once in the constructor, so a reading is queued for display before the first
            // timer tick three seconds later.
            UpdateUsedStorage();

            ClearCachedContent = new ButtonCell(ClearCache)
            {
                Name = "Clear content data",
                Description = "This will remove all content data which you have downloaded to your device and is not recommended."
            };

            Cells.Add(UsedStorage);
            Cells.Add(ClearCachedContent);

            CheckStartUpdater();
        }

        public void UpdateUsedStorage(object sender = null, EventArgs args = null)
        {
            var usedBytes = StorageService.GetUsedSpace();
            var freeBytes = StorageService.GetFreeSpace();

            var usedString = StorageService.ConvertBitesToHumanReadable(usedBytes);
            var freeString = StorageService.ConvertBitesToHumanReadable(freeBytes);

            // Compares against the last value sent to the display.
            if (usedBytes != ShownBytes)
            {
                ShownBytes = usedBytes;
                Device.BeginInvokeOnMainThread(() =>
                {
                    UsedStorage.MaxValueString = freeString + " free";
                    UsedStorage.CurrentValueString = usedString + " used";
                    UsedStorage.CurrentValue = usedBytes;
                });
            }
            else
            {
                // The count is reset only when a new timer starts, not when the figure changes.
                // Polling therefore stops on the sixth unchanged reading since the start, which
                // takes about 18 seconds if nothing changes.
                NoProgressCount++;

                if (NoProgressCount > 5)
                    StopUpdater();
            }
        }

        void CheckStartUpdater()
        {
            if(Updater == null) 
            {
                NoProgressCount = 0;

                // No SynchronizingObject is set, so Elapsed fires on a thread-pool thread; this is
                // why UpdateUsedStorage marshals its UI changes.
                Updater = new System.Timers.Timer()
                {
                    AutoReset = true,
                    Interval = 3000,
                    Enabled = true
                };

                Updater.Elapsed += UpdateUsedStorage;

                Updater.Start();
            }
        }

        void StopUpdater()
        {
            if(Updater != null) 
            {
                // Unsubscribing and setting the field to null let CheckStartUpdater build a fresh
                // timer later.
                Updater.Elapsed -= UpdateUsedStorage;
                Updater.Stop();
                Updater = null;
            }
        }

        public async Task ClearCache()
        {
            var ans = await NavHelper.DisplayBlockingAlert("Clear Data", "This will remove all downloaded content from your device. Are you sure you wish to do this?\n\nPlease Note: If you do not wish this data to be re-downloaded, please turn off background downloads.", "Yes", "No");

            if (ans)
            {
                // Polling is stopped first so a tick cannot overwrite the Recalculating text while
                // files are deleted.
                StopUpdater();

                Device.BeginInvokeOnMainThread(() =>
                {
                    UsedStorage.MaxValueString = "";
                    UsedStorage.CurrentValueString = "Recalculating...";
                    UsedStorage.CurrentValue = 0;
                });

                // The delay starts before deletion, so the whole operation lasts at least two
                // seconds even when there is little to delete.
                var minTime = Task.Delay(2000);

                var contentTiles = App.model.GetContentTiles(true);

                foreach(var tile in contentTiles)
                {
                    if(tile.LinkedContent.BlobResource is not null)
                        tile.LinkedContent.BlobResource.DeleteResource();
                }

                CheckStartUpdater();

                await Task.WhenAll(App.model.ReEvaluateDownloads(), minTime);
            }
        }
    }
}
