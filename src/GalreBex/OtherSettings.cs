/*
 * Provides two action rows: one asks AppStoreService to restore earlier purchases, and the other
 * opens a new AboutPage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Maui;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalreBex
{
	public class OtherSettings: SettingsSubSection
	{
        private readonly ButtonCell AboutLink;
        private readonly ButtonCell RestorePurchasesButton;

        public OtherSettings(): base()
		{
            Title = "Other";

            AboutLink = new ButtonCell(() => GoToAboutPage())
            {
                Name = "About",
                Description = "Technical information about the device and application."
            };

            RestorePurchasesButton = new ButtonCell(RestorePurchases)
            {
                Name = "Restore purchases",
                Description = "Restore purchases made from your account accross multiple devices."
            };

            // Restore purchases is listed above About, because rows appear in the order they are
            // added to Cells.
            Cells.Add(RestorePurchasesButton);
            Cells.Add(AboutLink);
        }

        public async Task RestorePurchases()
        {
            await AppStoreService.Restore(true);
        }

        public void GoToAboutPage()
        {
            // Each tap builds a fresh AboutPage, so its user and version text is read at that
            // moment.
            NavHelper.NavTo(new AboutPage(), false, true);
        }
    }
}
