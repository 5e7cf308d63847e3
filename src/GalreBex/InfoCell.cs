namespace GalreBex
{
    /// <summary>
    /// Read-only settings row: a name and a description, no control.
    /// </summary>
    public class InfoCell : SettingCell
    {
        public InfoCell()
        {
            Initialize();
        }
    }
}
