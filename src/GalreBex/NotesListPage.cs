/*
 * Lists the current account's annotations in 120-high rows, searched by their SearchableString,
 * and opens the annotation's own tile when a row is picked.
 */
namespace GalreBex
{
	public sealed class NotesListPage : ListPage<Annotation>
	{
		public NotesListPage() : base("Notes", 120)
		{
			this.dataTemplate = new DataTemplate(typeof(NoteViewCell));

			string SearchPlaceholder = "Search Notes";
			TileNavigator += (Annotation n) => n.Tile;
			SearchableField += (Annotation t) => t.SearchableString;

			InitializeView(SearchPlaceholder);
		}

		protected override IEnumerable<Annotation> GetRefreshContent()
		{
			return Authentication.CurrentAccount.Annotations.GetAllObjects();
		}
	}
}
