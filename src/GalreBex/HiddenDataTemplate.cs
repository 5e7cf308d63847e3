/*
 * Provides a list cell of near-zero height, so its row takes practically no space.
 */
namespace GalreBex;

public class HiddenDataTemplate : ViewCell
{
    public HiddenDataTemplate() 
    { 
        Height = 0.001;
        View = new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
    }
}
