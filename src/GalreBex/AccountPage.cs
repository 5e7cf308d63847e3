/*
 * Lists the signed-in account's synced data as a menu of five rows, each opening a GenericListPage
 * over one collection from Authentication.CurrentAccount. The detail pages are built by factory
 * methods only when their row is tapped. Each tap therefore reads the account data as it is at
 * that moment and creates a fresh page. The menu and its detail pages use the same list-page
 * background colour.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;


namespace GalreBex
{
	public class AccountPage: ContentPage
	{
        public AccountPage()
        {
            // Title of the page will appear in the navigation bar.
            this.Title = Authentication.Subscriber.Username + "'s Account";
            this.BackgroundColor = App.model.Colors.ListPageBackground;

            TableSection section = new TableSection()
            {
                new ButtonCell(() => NavHelper.NavTo(GetEntitlementPage(), false, true))
                {
                    Name = "Entitlements"
                },
                new ButtonCell(() => NavHelper.NavTo(GetPurchasesPage(), false, true))
                {
                    Name = "Purchases"
                },
                new ButtonCell(() => NavHelper.NavTo(GetPoliciesPage(), false, true))
                {
                    Name = "Accepted Policies"
                },
                new ButtonCell(() => NavHelper.NavTo(GetFavouritesPage(), false, true))
                {
                    Name = "Favourites"
                },
                new ButtonCell(() => NavHelper.NavTo(GetAnnotationsPage(), false, true))
                {
                    Name = "Annotations"
                }
            };

            Content = new TableView()
            {
                BackgroundColor = Colors.Transparent,
                HasUnevenRows = true,
                Root = new TableRoot()
                {
                    section
                }
            };
        }

        /// <summary>
        /// Each factory returns a new page bound directly to a collection's GetAllObjects result.
        /// The generic template then renders each item's non-DBObject properties as rows.
        /// </summary>
        private GenericListPage<Entitlement> GetEntitlementPage()
        {
            return new GenericListPage<Entitlement>()
            {
                Title = "Entitlements",
                DataSource = Authentication.CurrentAccount.Entitlements.GetAllObjects()
            };
        }

        private GenericListPage<Entitlement> GetPurchasesPage()
        {
            // Reuses the entitlement collection but keeps only entries whose source is a Google or
            // Apple in-app purchase. Where is deferred, so the filter runs each time the list
            // enumerates its DataSource, not when this page is built.
            return new GenericListPage<Entitlement>()
            {
                Title = "Entitlements",
                DataSource = Authentication.CurrentAccount.Entitlements.GetAllObjects().Where(e => e.source == GalreBex.EntitlementSource.GoogleInAppPurchase || e.source == GalreBex.EntitlementSource.AppleInAppPurchase)
            };
        }

        private GenericListPage<PolicyAcceptance> GetPoliciesPage()
        {
            IEnumerable<PolicyAcceptance> policies = Authentication.CurrentAccount.AcceptedPolicies.GetAllObjects();

            return new GenericListPage<PolicyAcceptance>()
            {
                Title = "Accepted Policies",
                DataSource = policies
            };
        }

        private GenericListPage<Favourite> GetFavouritesPage()
        {
            IEnumerable<Favourite> favourites = Authentication.CurrentAccount.Favourites.GetAllObjects();

            return new GenericListPage<Favourite>()
            {
                Title = "Favourites",
                DataSource = favourites
            };
        }

        private GenericListPage<Annotation> GetAnnotationsPage()
        {
            return new GenericListPage<Annotation>()
            {
                Title = "Annotations",
                DataSource = Authentication.CurrentAccount.Annotations.GetAllObjects()
            };
        }
    }
}
