// The phone's screen and touch: the top page's visible texts, numbered, and typed lines acting on them
// (`tap N`, `type N text`, `back`, `js <instruction>`, `scroll`, `quit`), as a finger would on the real screen.
using System.Reflection;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;

namespace Stubs.Device
{
    public static class Screen
    {
        sealed record Item(string Text, Action Tap = null, Action<string> Type = null);

        static List<Item> items = new List<Item>();
        static int requests;

        /// <summary>The screen as text; run on the main thread.</summary>
        public static string Render()
        {
            var list = new List<Item>();
            var text = new StringBuilder();
            if (Dialogs.Current is { } dialog)
            {
                text.AppendLine($"=== {dialog.Title} ===");
                if (!string.IsNullOrEmpty(dialog.Message)) text.AppendLine(dialog.Message);
                foreach (var button in dialog.Buttons)
                    list.Add(new Item($"[{button}]", () => Dialogs.Answer(button), typed => Dialogs.Typed = typed));
            }
            else
            {
                var page = TopPage();
                text.AppendLine($"=== {page?.Title ?? page?.GetType().Name} ===");
                if (Launch.Window?.Page is FlyoutPage flyout && !flyout.IsPresented && page != flyout.Flyout)
                    list.Add(new Item("[menu]", () => flyout.IsPresented = true));
                foreach (var tool in page?.ToolbarItems ?? Enumerable.Empty<ToolbarItem>())
                    list.Add(new Item($"[{tool.Text ?? tool.IconImageSource?.ToString()}]", () => ((IMenuItemController)tool).Activate()));
                if (page != null)
                    Walk(page, list);
            }
            for (int i = 0; i < list.Count; i++)
                text.AppendLine($"{i + 1,3}. {list[i].Text}");
            items = list;
            return text.ToString();
        }

        public static Page TopPage()
        {
            Page page = Launch.Window?.Page;
            if (page == null) return null;
            Launch.Attach(page);
            page = page.Navigation.ModalStack.LastOrDefault() ?? page;
            while (true)
            {
                Launch.Attach(page);
                switch (page)
                {
                    case FlyoutPage flyout: page = flyout.IsPresented ? flyout.Flyout : flyout.Detail; break;
                    case NavigationPage navigation: page = navigation.CurrentPage; break;
                    case TabbedPage tabs: page = tabs.CurrentPage; break;
                    default: return page;
                }
            }
        }

        static void Walk(Element element, List<Item> list)
        {
            if (element is VisualElement { IsVisible: false })
                return;
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                list.Add(new Item(string.Join(" ", Texts(view)), () => Tap(tap, view)));
                return;
            }
            switch (element)
            {
                case Label label:
                    var text = label.Text ?? label.FormattedText?.ToString();
                    if (!string.IsNullOrWhiteSpace(text)) list.Add(new Item(text.Trim()));
                    return;
                case Button button:
                    list.Add(new Item($"[{button.Text}]", () => ((IButtonController)button).SendClicked()));
                    return;
                case InputView input:
                    list.Add(new Item($"<{(string.IsNullOrEmpty(input.Text) ? input.Placeholder : input.Text)}>", null, typed =>
                    {
                        input.Text = typed;
                        (input as Entry)?.SendCompleted();
                    }));
                    return;
                case Switch toggle:
                    list.Add(new Item($"({(toggle.IsToggled ? "on" : "off")})", () => toggle.IsToggled = !toggle.IsToggled));
                    return;
                case ListView listView:
                    var cells = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        var cell = cells[i];
                        var index = i;
                        list.Add(new Item(string.Join(" ", CellTexts(cell)), () => listView.NotifyRowTapped(index, cell)));
                    }
                    return;
                case TableView table:
                    foreach (var section in table.Root)
                    {
                        if (!string.IsNullOrEmpty(section.Title)) list.Add(new Item(section.Title));
                        foreach (var cell in section)
                            list.Add(CellItem(cell));
                    }
                    return;
                case HybridWebView web:
                    Launch.Connect(web);
                    var platform = web.Handler?.PlatformView as Android.Webkit.WebView;
                    list.Add(new Item($"web: {platform?.Url ?? (web.Source as UrlWebViewSource)?.Url ?? "page"}"));
                    // The page's tiles and links: a tap runs the tile's onclick in the page, or follows the link through the web view's client.
                    foreach (System.Text.RegularExpressions.Match tile in System.Text.RegularExpressions.Regex.Matches(platform?.Data ?? "",
                        "<div class=\"tile\"\\s*(?:onclick=\"([^\"]*)\")?[^>]*>\\s*<div class=\"contentContainer\">\\s*(?:<span class=\"heading\">([^<]*)</span>)?"))
                    {
                        var onclick = System.Net.WebUtility.HtmlDecode(tile.Groups[1].Value);
                        list.Add(new Item($"tile: {tile.Groups[2].Value}", onclick == "" ? null : () => platform.Click(onclick)));
                    }
                    foreach (System.Text.RegularExpressions.Match link in System.Text.RegularExpressions.Regex.Matches(platform?.Data ?? "",
                        "<a\\s[^>]*?href=\"([^\"]*)\"[^>]*>(.*?)</a>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        if (Uri.TryCreate(new Uri(platform.Url), System.Net.WebUtility.HtmlDecode(link.Groups[1].Value), out var url))
                            list.Add(new Item($"link: {System.Text.RegularExpressions.Regex.Replace(link.Groups[2].Value, "<[^>]*>", "").Trim()}",
                                () => platform.NavigateFromPage(url.ToString(), Android.Webkit.HitTestResult.SrcAnchor)));
                    }
                    foreach (var script in platform?.Scripts.TakeLast(3) ?? Enumerable.Empty<string>())
                        list.Add(new Item($"  script: {(script.Length > 100 ? script[..100] + "..." : script)}"));
                    return;
            }
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
                Walk(child, list);
        }

        static Item CellItem(Cell cell) => cell switch
        {
            SwitchCell toggle => new Item($"{toggle.Text} ({(toggle.On ? "on" : "off")})", () => toggle.On = !toggle.On),
            EntryCell entry => new Item($"{entry.Label} <{entry.Text ?? entry.Placeholder}>", null, typed => { entry.Text = typed; entry.SendCompleted(); }),
            _ => new Item(string.Join(" ", CellTexts(cell)), () => typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(cell, null)),
        };

        static IEnumerable<string> CellTexts(Cell cell) => cell switch
        {
            TextCell text => new[] { text.Text, text.Detail }.Where(t => !string.IsNullOrEmpty(t)),
            ViewCell view => Texts(view.View),
            _ => Enumerable.Empty<string>(),
        };

        static IEnumerable<string> Texts(Element element)
        {
            var list = new List<Item>();
            if (element is View view)
                foreach (var child in ((IVisualTreeElement)view).GetVisualChildren().OfType<Element>())
                    Walk(child, list);
            return list.Select(i => i.Text);
        }

        static void Tap(TapGestureRecognizer tap, View view)
        {
            if (tap.Command != null)
                tap.Command.Execute(tap.CommandParameter);
            else
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.Invoke(tap, new object[] { view, null });
        }

        /// <summary>Acts on one typed line; false when the user quits.</summary>
        public static async Task<bool> Touch(string line)
        {
            var words = line.Trim().Split(' ', 3);
            switch (words[0])
            {
                case "quit":
                    return false;
                case "back":
                    await UiThread.Instance.Run(() => ((IWindow)Launch.Window).BackButtonClicked());
                    break;
                case "tap" when words.Length > 1 && int.TryParse(words[1], out var n) && n > 0 && n <= items.Count:
                    await UiThread.Instance.Run(() => items[n - 1].Tap?.Invoke());
                    break;
                case "type" when words.Length > 2 && int.TryParse(words[1], out var n) && n > 0 && n <= items.Count:
                    await UiThread.Instance.Run(() => items[n - 1].Type?.Invoke(words[2]));
                    break;
                case "js" when words.Length > 1:
                    var instruction = line.Trim()[3..];
                    await UiThread.Instance.Run(() =>
                    {
                        var web = Find<HybridWebView>(TopPage());
                        if (web == null) { Console.WriteLine("(no web view on this page)"); return; }
                        Launch.Connect(web);
                        // The app's reply to this request, printed whole when the page gets it.
                        var id = $"device-{++requests}";
                        EventHandler<string> reply = null;
                        reply = (_, script) =>
                        {
                            if (!script.StartsWith($"Mimetra.resolveRequest(\"{id}\"")) return;
                            Android.Webkit.WebView.ScriptRun -= reply;
                            Console.WriteLine($"reply: {script}");
                        };
                        Android.Webkit.WebView.ScriptRun += reply;
                        ((Android.Webkit.WebView)web.Handler.PlatformView).CallInterface("jsBridge", "invokeRequest", id, instruction);
                    });
                    break;
                case "scroll":
                    await UiThread.Instance.Run(() =>
                    {
                        var web = Find<HybridWebView>(TopPage());
                        if (web == null) { Console.WriteLine("(no web view on this page)"); return; }
                        Launch.Connect(web);
                        var platform = (Android.Webkit.WebView)web.Handler.PlatformView;
                        // Laid out to the screen if nothing laid it out yet, then scrolled to the end of its content, as a fling does.
                        var display = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
                        if (platform.Height == 0)
                            platform.Layout(0, 0, (int)display.Width, (int)display.Height);
                        if (web.Height <= 0)
                            ((IView)web).Arrange(new Microsoft.Maui.Graphics.Rect(0, 0, platform.Width / display.Density, platform.Height / display.Density));
                        platform.ScrollTo(0, Math.Max(0, (int)(platform.ContentHeight * display.Density) - platform.Height));
                    });
                    break;
                default:
                    Console.WriteLine("tap N | type N text | back | js <instruction> | scroll | quit");
                    break;
            }
            return true;
        }

        static T Find<T>(Element element) where T : Element
        {
            if (element is T found) return found;
            if (element == null) return null;
            return ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().Select(Find<T>).FirstOrDefault(f => f != null);
        }
    }
}
