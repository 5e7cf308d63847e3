// Stands in for Microsoft.Maui.Controls.Compatibility's hosting hook: UseMauiCompatibility() turns on the compatibility layouts
// (RelativeLayout and friends, which live in Controls itself) through Controls' own switch; it registers no renderers.
namespace Microsoft.Maui.Controls.Compatibility.Hosting
{
    public static class CompatibilityBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCompatibility(this MauiAppBuilder builder)
        {
            typeof(Page).Assembly.GetType("Microsoft.Maui.Controls.Hosting.CompatibilityCheck")
                .GetMethod("UseCompatibility", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .Invoke(null, null);
            return builder;
        }
    }
}
