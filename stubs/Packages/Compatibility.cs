// Stands in for Microsoft.Maui.Controls.Compatibility's hosting hook: UseMauiCompatibility() registers nothing here.
namespace Microsoft.Maui.Controls.Compatibility.Hosting
{
    public static class CompatibilityBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCompatibility(this MauiAppBuilder builder) => builder;
    }
}
