/*
 * Read-only event data: both colours are set once in the constructor and handlers can't change
 * them.
 */
namespace GalreBex
{
    /// <summary>
    /// The navigation bar's colours after RootPage.SetNavBarColors.
    /// </summary>
    public class NavBarColorsChangedEventArgs : EventArgs
    {
        public Color BarBackgroundColor { get; }
        public Color BarTextColor { get; }

        public NavBarColorsChangedEventArgs(Color barBackgroundColor, Color barTextColor)
        {
            BarBackgroundColor = barBackgroundColor;
            BarTextColor = barTextColor;
        }
    }
}
