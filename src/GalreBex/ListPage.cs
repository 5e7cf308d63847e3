using System.Collections.ObjectModel;

namespace GalreBex
{
    /// <summary>
    /// Base ContentPage -- please use ListPage<T>.
    /// </summary>
    public class ListPage : ContentPage
    {

    }

    /// <summary>
    /// Abstract ContentPage -- Derived classes must properly define GetRefreshContent().
    /// Abstract class for a list of results. Only works with Tile and Annotation objects.
    /// </summary>
    /// <typeparam name="T">The object type on which to base this ListPage. Supports Tiles and Annotations.</typeparam>

    public abstract class ListPage<T>:ListPage
    {

        /// <summary>
        /// Contains formatting for list content. Properly derived objects must define this.
        /// </summary>
        protected DataTemplate dataTemplate;

        /// <summary>
        /// Places all elements in the data source into the internal scrollable ListView object.
        /// </summary>
        public ObservableCollection<T> ListCollection { get; set; }

        /// <summary>
        /// A list which will hold all items hidden by a search filter.
        /// </summary>
        protected List<T> tempList;

        /// <summary>
        /// The list view to display search results.
        /// </summary>
        protected ResultListView<T> listView;

        /// <summary>
        /// A search bar with which to type search queries during a call to Filter().
        /// </summary>
        SearchBar searchBar;



        /// <summary>
        /// Method for grabbing data from whatever relevent source is needed. Needs to be defined by derived classes.
        /// </summary>
        /// <returns>An enumerable collection of T.</returns>
        protected abstract IEnumerable<T> GetRefreshContent();

        /// <summary>
        /// Delegate for allowing navigation to a specific location.
        /// </summary>
        protected Func<T, Tile> TileNavigator;

        /// <summary>
        /// Delegate for allowing the choice of which value within T to search.
        /// </summary>
        protected Func<T, string> SearchableField;

        /// <summary>
        /// Holds the rowHeight for this cell. Default of 80.
        /// </summary>
        protected int RowHeight;

        /// <summary>
        /// Sets up the format of the searchable list page, such as title, etc. Derived classes must define properties outside 
        /// this call, but within this call is generic to all searchable list pages.
        /// </summary>
        /// <param name="title">The title of this page.</param>
        /// <param name="rowHeight">The height of a row in the list view.</param>
        protected ListPage(string title, int rowHeight = 80)
        {
            // The title view is built later on the main thread, after the constructor has
            // returned.
            Device.BeginInvokeOnMainThread(() =>
            {
                Grid titleLayout = new Grid
                {
                    Margin = new Thickness(0),
                    VerticalOptions = LayoutOptions.Fill, HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(0, 0, 40, 0)
                };
                titleLayout.Add(new Label()
                {
                    FontFamily = AppSettings.defaultBoldFont,
                    Text = title,
                    TextColor = App.model.Colors.ActionBarText,
                    FontSize = 18,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    LineBreakMode = LineBreakMode.TailTruncation
                });
                NavigationPage.SetTitleView(this, titleLayout);
            });
            RowHeight = rowHeight;
            ListCollection = new ObservableCollection<T>();
            NavigationPage.SetBackButtonTitle(this, "");
        }

        /// <summary>
        /// Creates a search view, prerequisite call for classes deriving.
        /// </summary>
        public void InitializeView(string searchText, bool filter = true)
        {
            // Items held back in tempList are restored before the view is built.
            if (tempList != null && tempList.Count > 0)
            {
                foreach (var result in tempList)
                {
                    ListCollection.Add(result);
                }
            }
            searchBar = new SearchBar
            {
                Placeholder = searchText, HeightRequest = 50,
                PlaceholderColor = App.model.Colors.TextEntryPlaceholder,
                BackgroundColor = App.model.Colors.ListPageBackground,
                CancelButtonColor = App.model.Colors.TextEntryPlaceholder,
                TextColor = App.model.Colors.ListPageText,
                Margin = new Thickness(0, 10, 0, 10)
            };

            // With filter false ItemsSource stays null until BuildListCollection sets it, normally
            // in OnAppearing.
            listView = new ResultListView<T>
            {
                ParentList = this,
                HasUnevenRows = false,
                ItemTemplate = dataTemplate,
                ItemsSource = (filter) ? ListCollection : null,
                BackgroundColor = App.model.Colors.ListPageBackground,
                RowHeight = RowHeight,
                Margin = new Thickness(0)
            };

            // Filtering runs on every keystroke; the search button reapplies the current text.
            searchBar.TextChanged += (sender, e) =>
            {
                FilterLocations(e.NewTextValue);
            };

            searchBar.SearchButtonPressed += (sender, e) =>
            {
                FilterLocations(searchBar.Text);
            };

            // Searches are tracked only when focus leaves with text, giving one event per search
            // rather than per keystroke.
            searchBar.Unfocused += (sender, e) =>
            {
                if(!string.IsNullOrEmpty(searchBar.Text))
                {
                    AnalyticsService.TrackEvent(EventCategory.Searched, searchBar.Text);
                }
            };

            StackLayout layout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = App.model.Colors.ListPageBackground
            };
            layout.Children.Add(searchBar);
            layout.Children.Add(listView);
            Content = layout;
            

            // A selected row opens the tile TileNavigator gives for it (the tile itself, or a note's tile),
            // built off the UI thread, as building it waits on the UI thread.
            if (TileNavigator != null)
            {
                this.listView.ItemSelected += (sender, e) =>
                {
                    if (listView.SelectedItem != null && e.SelectedItem is T)
                    {
                        var item = (T)e.SelectedItem;
                        if (TileNavigator(item) is Tile tile)
                        {
                            _ = Task.Run(() => NavHelper.NavTo(tile, false, true));
                        }
                        // Clearing the selection lets the same row be tapped again. The resulting
                        // null selection event is ignored by the check above.
                        this.listView.SelectedItem = null;
                    }
                };
            }

        }

        /// <summary>
        /// Refreshes the list.
        /// </summary>
        public virtual void BuildListCollection()
        {
            // A new collection replaces the old one, so references to the previous ListCollection
            // do not see the refreshed items.
            ListCollection = new ObservableCollection<T>(GetRefreshContent());
            listView.ItemsSource = ListCollection;
            // The current search text is reapplied so a refresh keeps the search.
            FilterLocations(searchBar.Text);
        }

        /// <summary>
        /// Filters the list based on a name.
        /// </summary>
        /// <param name="filter">The string to filter locations by.</param>
        public virtual void FilterLocations(string filter)
        {
            // Empty or whitespace text shows the full list.
            if (string.IsNullOrWhiteSpace(filter))
            {
                listView.ItemsSource = ListCollection;
                return;
            }

            this.FilterList(filter);
        }

        /// <summary>
        /// Changes the ListView's source for display to a filtered subset of the original list.
        /// Then restores the original list view if the search bar is emptied.
        /// </summary>
        /// <param name="filter">The string to filter locations by.</param>
        protected void FilterList(string filter)
        {
            try
            {
                if (SearchableField != null)
                {
                    // This is a case-insensitive substring match via ToLower. The result is a lazy
                    // query over ListCollection, evaluated by the list view.
                    listView.ItemsSource = ListCollection.Where(x => SearchableField(x).ToLower().Contains(filter.ToLower()));
                }
                else
                {
                    // This is caught just below and logged, leaving the list as it was.
                    throw new MissingMethodException("ListPage->FilterList(): No method set to delegate SearchableField(), search unavailable.");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "ListPage->FilterList(filter = " + filter + ") - " + this.GetType() + " died while filtering!");
            }
        }

        protected override void OnAppearing()
        {
            // Content is reloaded every time the page appears, before the base handler runs.
            BuildListCollection();
            base.OnAppearing();
            NavHelper.TrackNavigation(this);
        }

        private void TriggerBack()
        {
            NavHelper.GoBack(true);
        }
    }

}
