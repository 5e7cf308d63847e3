/*
 * Builds a list-row view for any DBObject type by reflecting over its public properties. It lays
 * out one name/value row per property in a two-column grid. Each value label is bound by property
 * name to the row's item.
 */
using System.Reflection;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalreBex
{
	public class GenericDataTemplate<T>: ViewCell where T: DBObject
    {
        public GenericDataTemplate()
		{
            // Create a label
            Color LabelColor = App.model.Colors.ListPageText;
            Color TextColor = ColorManager.MultiplyColor(LabelColor, 0.5);

            Label TitleLabel = new Label()
            {
                FontSize = 16,
                TextColor = LabelColor
            };

            TitleLabel.SetBinding(Label.TextProperty, "ID", stringFormat: "ID: {0}");

            var grid = new Grid
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(20),
                BackgroundColor = Colors.Transparent,
                ColumnSpacing = 5,
                RowSpacing = 5
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // Returns public instance properties only, in the order reflection gives, which is not
            // guaranteed to be declaration order.
            var properties = typeof(T).GetProperties();
            int relativeRow = 0;

            foreach (PropertyInfo propInfo in properties)
            {
                // Skips properties whose declared type is DBObject or derives from it, so nested
                // records get no row; a collection of DBObjects is not itself assignable and still
                // gets a row. For example, properties ID, Owner (a DBObject) and Name give rows 0
                // and 1 for ID and Name, because relativeRow advances only when a row is added.
                if(!propInfo.PropertyType.IsAssignableTo(typeof(DBObject)))
                {
                    Label PropertyName = new Label()
                    {
                        FontSize = 14,
                        TextColor = TextColor,

                        Text = propInfo.Name
                    };

                    Label PropertyValue = new Label()
                    {
                        FontSize = 14,
                        TextColor = TextColor,

                        LineBreakMode = LineBreakMode.NoWrap
                    };

                    PropertyValue.SetBinding(Label.TextProperty, propInfo.Name);

                    // A star height gives every row an equal share of the grid's height.
                    grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

                    grid.Add(PropertyName, 0, relativeRow);
                    grid.Add(PropertyValue, 1, relativeRow);

                    Logger.Information(propInfo.Name);

                    relativeRow++;
                }
                else
                {
                    Logger.Debug(propInfo.Name);
                }
            }

            View = grid;
        }
    }
}
