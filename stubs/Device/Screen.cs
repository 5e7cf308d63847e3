// The phone's screen and touch: the top page's visible texts, numbered, and typed lines acting on them
// (`tap N`, `type N text`, `hold N`, `pull`, `scroll`, `back`, `background`, `foreground`, `js <instruction>`, `push <json>`,
// `quit`), as a finger would on the real screen.
using System.Reflection;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using HybridWebView = LordeBex.ViewModels.CustomModels.HybridWebView;

namespace Stubs.Device
{
    public static class Screen
    {
        sealed record Item(string Text, Action Tap = null, Action<string> Type = null, Action Hold = null);

        static List<Item> items = new List<Item>();
        static int requests;

        /// <summary>The screen as text; run on the main thread.</summary>
        public static string Render()
        {
            var list = new List<Item>();
            var text = new StringBuilder();
            // While a dialog is open only its title, message and buttons are listed, so numbers
            // then reach nothing on the page; on a real phone the page stays visible behind the
            // dialog.
            if (Dialogs.Current is { } dialog)
            {
                text.AppendLine($"=== {dialog.Title} ===");
                if (!string.IsNullOrEmpty(dialog.Message)) text.AppendLine(dialog.Message);
                foreach (var button in dialog.Buttons)
                    list.Add(new Item($"[{button}]", () => Dialogs.Answer(button), typed => Dialogs.Typed = typed));
            }
            else if (Phone.Away is { } away)
            {
                text.AppendLine($"=== {away} ===  (back returns to the app)");
                if (away.Contains("NOTIFICATION_SETTINGS"))
                    list.Add(new Item($"Allow notifications ({(Android.App.NotificationManager.Enabled ? "on" : "off")})", () => Android.App.NotificationManager.Enabled ^= true));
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
            // Only IsVisible hides an element here. Everything else in the tree is listed at once,
            // including rows a real screen would need scrolling to reach, and opacity, size or
            // being covered change nothing.
            if (element is VisualElement { IsVisible: false })
                return;
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                // A view with a tap gesture becomes one item carrying its children's texts, so
                // buttons or fields inside it get no numbers of their own, unlike on a real
                // screen; only its first TapGestureRecognizer is used.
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
                    // Typing replaces the whole text in one assignment, so TextChanged fires once
                    // rather than once per key as on a keyboard, and only an Entry gets Completed.
                    list.Add(new Item($"<{(string.IsNullOrEmpty(input.Text) ? input.Placeholder : input.Text)}>", null, typed =>
                    {
                        input.Text = typed;
                        (input as Entry)?.SendCompleted();
                    }));
                    return;
                case Switch toggle:
                    // This switch flips whatever its IsEnabled, which a finger on a real disabled
                    // switch cannot do; the switch in a table row is flipped only when enabled.
                    list.Add(new Item($"({(toggle.IsToggled ? "on" : "off")})", () => toggle.IsToggled = !toggle.IsToggled));
                    return;
                case ListView listView:
                    var cells = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
                    Item Row(Cell cell, Action tap) => new Item(string.Join(" ", CellTexts(cell)), tap, null, HoldAction(cell));
                    for (int g = 0; g < cells.Count; g++)
                    {
                        var group = g;
                        if (!listView.IsGroupingEnabled)
                        {
                            var cell = cells[g];
                            list.Add(Row(cell, () => listView.NotifyRowTapped(group, cell)));
                            continue;
                        }
                        // A grouped list shows each group's header (where it has a text), then the group's rows.
                        var rows = cells.GetGroup(g);
                        if (CellTexts(rows.HeaderContent).Any()) list.Add(Row(rows.HeaderContent, null));
                        for (int i = 0; i < rows.Count; i++)
                        {
                            var (index, cell) = (i, rows[i]);
                            list.Add(Row(cell, () => listView.NotifyRowTapped(group, index, cell)));
                        }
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
                    // The page is not rendered. What it shows comes from regular expressions over
                    // the web view's Data, so only markup of exactly these shapes (tiles, forms,
                    // anchors) and texts set on elements appear, unlike a browser, which shows any
                    // content.
                    list.Add(new Item($"web: {platform?.Url ?? (web.Source as UrlWebViewSource)?.Url ?? "page"}{(platform?.Title is { } title ? $" — {title}" : "")}{(platform?.Error is { } error ? $" ({error})" : "")}"));
                    // The page's tiles and links: a tap runs the tile's onclick in the page, or follows the link through the web view's client.
                    foreach (System.Text.RegularExpressions.Match tile in System.Text.RegularExpressions.Regex.Matches(platform?.Data ?? "",
                        "<div class=\"tile\"\\s*(?:onclick=\"([^\"]*)\")?[^>]*>\\s*<div class=\"contentContainer\">\\s*(?:<span class=\"heading\">([^<]*)</span>)?"))
                    {
                        var onclick = System.Net.WebUtility.HtmlDecode(tile.Groups[1].Value);
                        list.Add(new Item($"tile: {tile.Groups[2].Value}", onclick == "" ? null : () => platform.Fire(onclick, "click")));
                    }
                    // Its forms: each input (by its placeholder, or what was typed) and the submit button, which fires the form's onsubmit.
                    string Attribute(string tag, string name) => System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(tag, $"\\b{name}=\"([^\"]*)\"").Groups[1].Value);
                    foreach (System.Text.RegularExpressions.Match form in System.Text.RegularExpressions.Regex.Matches(platform?.Data ?? "", "(<form\\b[^>]*>)(.*?)</form>", System.Text.RegularExpressions.RegexOptions.Singleline))
                        foreach (System.Text.RegularExpressions.Match part in System.Text.RegularExpressions.Regex.Matches(form.Groups[2].Value, "<input\\b[^>]*>|<button\\b[^>]*>(.*?)</button>", System.Text.RegularExpressions.RegexOptions.Singleline))
                        {
                            var id = Attribute(part.Value, "id");
                            if (part.Value.StartsWith("<input"))
                                list.Add(new Item($"<{(platform.GetElementProperty(id, "value") is { Length: > 0 } typed ? typed : Attribute(part.Value, "placeholder"))}>", null, typed => platform.SetElementProperty(id, "value", typed)));
                            else if (Attribute(part.Value, "type") is "" or "submit")
                                list.Add(new Item($"[{System.Text.RegularExpressions.Regex.Replace(part.Groups[1].Value, "<[^>]*>", "").Trim()}]", () => platform.Fire(Attribute(form.Groups[1].Value, "onsubmit"), "submit")));
                        }
                    // The text that its script put on an element.
                    foreach (var id in platform?.ElementIds ?? Enumerable.Empty<string>())
                        if (platform.GetElementProperty(id, "textContent") is { Length: > 0 } shown)
                            list.Add(new Item(shown));
                    foreach (System.Text.RegularExpressions.Match link in System.Text.RegularExpressions.Regex.Matches(platform?.Data ?? "",
                        "<a\\s[^>]*?href=\"([^\"]*)\"[^>]*>(.*?)</a>", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        if (Uri.TryCreate(new Uri(platform.Url), System.Net.WebUtility.HtmlDecode(link.Groups[1].Value), out var url))
                            list.Add(new Item($"link: {System.Text.RegularExpressions.Regex.Replace(link.Groups[2].Value, "<[^>]*>", "").Trim()}",
                                () => platform.NavigateFromPage(url.ToString(), Android.Webkit.HitTestResult.SrcAnchor)));
                    }
                    // The last three scripts the app ran in the page are listed as well, which no
                    // real screen would show.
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
            // A row that holds a button or a switch: the finger presses or flips that control.
            ViewCell row when Find<Button>(row.View) is { } button => new Item(string.Join(" ", CellTexts(cell)), () => ((IButtonController)button).SendClicked()),
            ViewCell row when Find<Switch>(row.View) is { IsEnabled: true } toggle => new Item(string.Join(" ", CellTexts(cell)), () => toggle.IsToggled = !toggle.IsToggled),
            _ => new Item(string.Join(" ", CellTexts(cell)), () => typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(cell, null)),
        };

        /// <summary>Holding a row with context actions shows them, as Android's action bar does, and runs the one chosen.</summary>
        static Action HoldAction(Cell cell) => cell.ContextActions.Count == 0 ? null : async () =>
        {
            var chosen = await Dialogs.Show(string.Join(" ", CellTexts(cell)), null, cell.ContextActions.Select(a => a.Text).Append("Cancel").ToArray());
            (cell.ContextActions.FirstOrDefault(a => a.Text == chosen) as IMenuItemController)?.Activate();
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
            // With a Command set, only the command runs here, without asking CanExecute and
            // without raising Tapped; MAUI's own tap handling checks CanExecute and raises Tapped
            // too.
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
                case "back" when Phone.Away != null:
                case "foreground":
                    Phone.Return();
                    break;
                case "background":
                    Phone.Leave("home screen");
                    break;
                case "back":
                    // An open side menu is closed by the drawer itself, as on Android; otherwise the window gets the back button.
                    await UiThread.Instance.Run(() =>
                    {
                        if (Launch.Window.Page is FlyoutPage { IsPresented: true } flyout && !Launch.Window.Navigation.ModalStack.Any())
                            flyout.IsPresented = false;
                        else
                            ((IWindow)Launch.Window).BackButtonClicked();
                    });
                    break;
                case "pull":
                    // The finger pulls the top page's RefreshView down: it refreshes (and runs its command) where the page lets it.
                    await UiThread.Instance.Run(() =>
                    {
                        if (Find<RefreshView>(TopPage()) is { IsEnabled: true, IsRefreshEnabled: true } refresh)
                            refresh.IsRefreshing = true;
                    });
                    break;
                case "hold" when words.Length > 1 && int.TryParse(words[1], out var n) && n > 0 && n <= items.Count:
                    await UiThread.Instance.Run(() => items[n - 1].Hold?.Invoke());
                    break;
                case "push":
                    // The user taps a push notification in the shade: OneSignal reports it opened, with its additional data.
                    try
                    {
                        var data = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(words.Length > 1 ? line.Trim()[5..] : "{}");
                        OneSignalSDK.DotNet.OneSignal.Default.RaiseOpened(new OneSignalSDK.DotNet.Core.Notification { notificationId = Guid.NewGuid().ToString(), additionalData = data });
                    }
                    catch (System.Text.Json.JsonException e) { Console.WriteLine("(push: " + e.Message + ")"); }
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
                        if (ShownWebView() is not { } web) return;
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
                        try
                        {
                            ((Android.Webkit.WebView)web.Handler.PlatformView).CallInterface("jsBridge", "invokeRequest", id, instruction);
                        }
                        catch (KeyNotFoundException e)
                        {
                            // A page without the bridge: its script fails, as a browser's would.
                            Android.Webkit.WebView.ScriptRun -= reply;
                            Console.WriteLine($"({e.Message} on this page)");
                        }
                    });
                    break;
                case "scroll":
                    await UiThread.Instance.Run(() =>
                    {
                        if (ShownWebView() is not { } web) return;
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
                    Console.WriteLine("tap N | type N text | hold N | pull | scroll | back | background | foreground | js <instruction> | push <json> | quit");
                    break;
            }
            return true;
        }

        /// <summary>The top page's web view, given its handler; null (and said) where the page has none.</summary>
        static HybridWebView ShownWebView()
        {
            var web = Find<HybridWebView>(TopPage());
            if (web == null) Console.WriteLine("(no web view on this page)");
            else Launch.Connect(web);
            return web;
        }

        static T Find<T>(Element element) where T : Element
        {
            if (element is T found) return found;
            if (element == null) return null;
            return ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().Select(Find<T>).FirstOrDefault(f => f != null);
        }
    }
}
