/*
 * Renders table section headers as text cells and collapses any header whose text is null or
 * empty. A collapsed header is set to Gone, emptied of children, and given zero minimum height
 * with 15 of top padding.
 */
using Android.Content;
using Android.Views;
using Microsoft.Maui.Controls.Handlers.Compatibility;
using MC = Microsoft.Maui.Controls;

namespace PriviNix
{
	public class TableSectionHeaderRenderer : TextCellRenderer
    {
        protected override View GetCellCore(MC.Cell item, View convertView, ViewGroup parent, Context context)
        {
            // A recycled header that was hidden has lost its children, so it is not reused.
            var view = base.GetCellCore(item, convertView?.Visibility == ViewStates.Gone ? null : convertView, parent, context) as ViewGroup;

            // Headers that have text keep the base renderer's view unchanged.
            if (string.IsNullOrEmpty((item as MC.TextCell).Text))
            {
                view.Visibility = ViewStates.Gone;
                while (view.ChildCount > 0)
                {
                    view.RemoveViewAt(0);
                }
                view.SetMinimumHeight(0);
                view.SetPadding(0, 15, 0, 0);
            }

            return view;
        }
    }
}
