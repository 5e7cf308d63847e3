/*
 * Paints a navigation page's toolbar in the bar text color and the app's bold font. It finds the
 * activity's Toolbar, either by a fixed ID or by scanning the decor view, and caches it. When the
 * current page changes, or on an early layout pass, it hooks the page's PropertyChanged if the
 * page is a TilePage, so a ToolbarButtons change repaints the menu icons. UpdateBarTextColor tints
 * the toolbar's children, then starts UpdateToolbarItems, which polls the menu in the background
 * to tint each item's icon once it appears.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Android.Views;
using Microsoft.Maui.Controls.Compatibility.Platform.Android.AppCompat;
using Microsoft.Maui.Controls.Platform;
using System.ComponentModel;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Platform;
using System;
using Java.Lang;
using Toolbar = Android.Widget.Toolbar;
using ImageButton = Android.Widget.ImageButton;
namespace PriviNix
{
    public class NavBarRenderer : NavigationPageRenderer
    {

        /// <summary>
        /// The TilePage whose PropertyChanged is hooked. It is kept so the handler can be removed
        /// when the current page changes.
        /// </summary>
        private GalreBex.TilePage LastBoundTilePage
        {
            get; set;
        }

        private Context LocalContext;

        public NavBarRenderer(Context context) : base(context)
        {
            LocalContext = context;
        }

        private const int ToolbarId = 16908729;

        private Toolbar _ActionBar;
        /// <summary>
        /// Looks the toolbar up and caches it. A failed lookup leaves the field null, so the next
        /// read searches again.
        /// </summary>
        private Toolbar ActionBar
        {
            get
            {
                if (_ActionBar == null)
                {
                    var toolbar = ((Android.App.Activity)LocalContext).FindViewById(ToolbarId) as Toolbar;
                    if (toolbar != null) _ActionBar = toolbar;
                    if (_ActionBar == null) _ActionBar = FindToolbar();
                }
                return _ActionBar;
            }
        }

        /// <summary>
        /// Searches only two levels below the content view's parent: each child in order, then that
        /// child's children, returning the first Toolbar found. j is reset for every child so each
        /// one's children are scanned from index 0. GetChildAt returns null past the end, which
        /// ends each loop, and the method returns null when nothing matches.
        /// </summary>
        public Toolbar FindToolbar()
        {
            int i = 0, j = 0;
            var firstGroup = ((Android.App.Activity)LocalContext).Window.DecorView.FindViewById(Android.Resource.Id.Content).Parent as ViewGroup;
            var child = firstGroup.GetChildAt(i);
            while (child != null)
            {
                var group = child as ViewGroup;
                if (group != null)
                {
                    var grandchild = group.GetChildAt(j);
                    while (grandchild != null)
                    {
                        var toolbar = grandchild as Toolbar;
                        if (toolbar != null) return toolbar;
                        j++;
                        grandchild = group.GetChildAt(j);
                    }
                }
                j = 0;
                i++;
                child = firstGroup.GetChildAt(i);
            }
            return null;
        }

        /// <summary>
        /// Set by the first layout pass that reports a change while a navigation bar is shown.
        /// Until then, OnLayout keeps binding the current page and recoloring the bar.
        /// </summary>
        bool LayoutComplete;

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // The previous page's handler is removed before the new page is bound, so a page left
            // behind stops triggering toolbar updates.
            if (e.PropertyName == NavigationPage.CurrentPageProperty.PropertyName)
            {
                if (LastBoundTilePage != null)
                {
                    LastBoundTilePage.PropertyChanged -= OnCurrentPagePropertyChanged;
                    LastBoundTilePage = null;
                }

                var cPage = Element.CurrentPage as GalreBex.TilePage;
                if (cPage != null)
                {
                    LastBoundTilePage = cPage;
                    UpdateBarTextColor();
                    LastBoundTilePage.PropertyChanged += OnCurrentPagePropertyChanged;
                }
            }
            else if (e.PropertyName == NavigationPage.BarTextColorProperty.PropertyName)
            {
                UpdateBarTextColor();
            }
            else if (e.PropertyName == NavigationPage.BarBackgroundColorProperty.PropertyName)
            {
                UpdateToolbarBackgroundColor();
            }
        }

        protected void OnCurrentPagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the ToolbarButtons property triggers work; other changes on the page are
            // ignored.
            if (e.PropertyName == "ToolbarButtons")
            {
                UpdateToolbarItems();
            }
        }

        /// <summary>
        /// Runs on a background task. It collects the titles of the current page's toolbar items
        /// and matches them against the toolbar menu, tinting each matched icon on the main thread
        /// with the bar text color. The search gives up after 5 seconds even if some titles never
        /// show up.
        /// </summary>
        private void UpdateToolbarItems()
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                System.Collections.Generic.List<string> itemsToFind = Element.CurrentPage.ToolbarItems.Select(o => o.Text).ToList();
                // Looks through the menu again until every item shows in it, for at most 5 seconds.
                var giveUp = DateTime.UtcNow.AddSeconds(5);
                while (itemsToFind.Any() && DateTime.UtcNow < giveUp)
                {
                    try
                    {
                        int i = 0;
                        while (itemsToFind.Any())
                        {
                            // Walks the menu from index 0. A matched title is removed from the
                            // list, so a duplicate title needs a second matching item. A
                            // non-matching item pauses 10 ms.
                            var item = ActionBar.Menu.GetItem(i);
                            if (itemsToFind.Remove(item.TitleFormatted.ToString()))
                            {
                                GalreBex.Device.BeginInvokeOnMainThread(() => item?.Icon?.SetColorFilter(Element.BarTextColor.ToPlatform(), PorterDuff.Mode.SrcAtop));
                            }
                            else
                            {
                                await System.Threading.Tasks.Task.Delay(10);
                            }
                            i++;
                        }
                    }
                    catch (Java.Lang.IndexOutOfBoundsException)
                    {
                        // GetItem past the end of the menu throws, which restarts the walk from
                        // index 0 for the titles still missing. Example: with items Edit and Share
                        // but only Edit in the menu, Edit is tinted at index 0 and index 1 throws.
                        // The walk then repeats until Share appears or the 5 seconds pass.
                        await System.Threading.Tasks.Task.Delay(10);
                    }
                }
            });
        }

        private void UpdateToolbarBackgroundColor()
        {
            ActionBar.SetBackgroundColor(Element.BarBackgroundColor.ToPlatform());
        }

        /// <summary>
        /// Tints every ImageButton and ImageView child with the bar text color, and gives TextView
        /// children that color plus the bold font. It does nothing while no toolbar can be found.
        /// It ends by tinting the menu items through UpdateToolbarItems.
        /// </summary>
        private void UpdateBarTextColor()
        {
            if (ActionBar != null)
            {
                var textColor = Element.BarTextColor.ToPlatform();
                var filter = new PorterDuffColorFilter(Element.BarTextColor.ToPlatform(), PorterDuff.Mode.SrcAtop);
                for (var i = 0; i < ActionBar.ChildCount; i++)
                {
                    var imageButton = ActionBar.GetChildAt(i) as ImageButton;
                    if (imageButton != null)
                    {
                        imageButton.SetColorFilter(filter);
                    }
                    else
                    {
                        var imageView = ActionBar.GetChildAt(i) as ImageView;
                        if (imageView != null)
                        {
                            imageView.SetColorFilter(filter);
                        }
                        else
                        {
                            var textView = ActionBar.GetChildAt(i) as TextView;
                            if (textView != null)
                            {
                                // The asset path is the part of defaultBoldFont before the first
                                // '#'. For example, Fonts/Bold.ttf#Bold yields Fonts/Bold.ttf.
                                var font = GalreBex.AppSettings.defaultBoldFont.Split('#')[0];
                                var typeface = Android.Graphics.Typeface.CreateFromAsset(LocalContext.Assets, font);
                                textView.SetTextColor(textColor);
                                textView.Typeface = typeface;
                            }
                        }
                    }
                }

                UpdateToolbarItems();
            }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            // Works only while the current page shows a navigation bar. A pass where changed is
            // false still binds and recolors, but leaves LayoutComplete false, so the next pass
            // runs this block again.
            if (Element != null && NavigationPage.GetHasNavigationBar(Element.CurrentPage))
            {
                if (!LayoutComplete)
                {
                    if (changed) LayoutComplete = true;

                    var currentPage = Element.CurrentPage as GalreBex.TilePage;
                    if (currentPage != null)
                    {
                        LastBoundTilePage = currentPage;
                        LastBoundTilePage.PropertyChanged += OnCurrentPagePropertyChanged;
                    }

                    UpdateBarTextColor();
                }
            }
        }
    }
}
