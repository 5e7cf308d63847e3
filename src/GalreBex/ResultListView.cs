namespace GalreBex
{
    /// <summary>
    /// Base ListView -- please use Result
    /// </summary>
    public class ResultListView : ListView
    {

    }

    /// <summary>
    /// A ListView of the results of a query.
    /// </summary>
    public class ResultListView<T> : ResultListView
    {
        /// <summary>
        /// Refers to the parent search screen.
        /// </summary>
        public ListPage<T> ParentList;
    }
}
