namespace GalreBex
{
    /// <summary>
    /// Hands a document at a URL or path to the phone's share sheet (implemented by the platform project).
    /// </summary>
    public interface IShare
    {
        void Show(string title, string message, string url);
    }
}
