// Stands in for CommunityToolkit.Maui (the members the app calls): the builder hook and IconTintColorBehavior, which keeps its
// colour but tints nothing, as there is no screen to draw on.
namespace CommunityToolkit.Maui
{
    public static class CommunityToolkitBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    public class IconTintColorBehavior : Behavior<View>
    {
        public Color TintColor { get; set; }
    }
}
