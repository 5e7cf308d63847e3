using Microsoft.Maui;

namespace PriviNix
{
    /// <summary>
    /// The launcher activity (declared in AndroidManifest.xml); notifications open it too.
    /// </summary>
    public class MainActivity : MauiAppCompatActivity
    {
    }
}
