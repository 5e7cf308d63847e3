/*
 * Shows a sequence of DBObjects in a ListView and renders each item with GenericDataTemplate<T>.
 * Items are supplied through DataSource.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Microsoft.Maui;

namespace GalreBex
{
	public class GenericListPage<T>: ContentPage where T: DBObject
	{
		private ListView MainView { get; set; }

        public IEnumerable<T> DataSource {
            // Reads ItemsSource back as a lazy cast sequence; an item that is not of type T throws
            // when it is enumerated.
            get => MainView.ItemsSource.Cast<T>();
            set => MainView.ItemsSource = value;
        }

        public GenericListPage()
		{
            BackgroundColor = App.model.Colors.ListPageBackground;

            MainView = new ListView()
            {
                BackgroundColor = Colors.Transparent,

                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(typeof(GenericDataTemplate<T>)),
            };

            Content = MainView;
        }
	}
}
