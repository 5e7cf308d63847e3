namespace GalreBex
{
    /// <summary>
    /// Row of the recent list: a tile's thumbnail and title, as ListViewCell shows it.
    /// </summary>
    public class RecentListViewCell : ListViewCell
    {
    }
}
