// Part of the device stand-in: starts the app as the platform does (MauiProgram, the window, a
// stand-in handler for the window and each page that shows), prints the screen and carries out
// the typed commands. It renders nothing: the screen is printed as text.
using System.Collections;
using System.Reflection;
using System.Text;
using BrisaRa.Mobile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Media;

namespace BrisaRa.Device;

public sealed class DeviceHost : IDisposable
{
    private readonly Action<string> _output;
    private readonly StringBuilder _transcript = new();
    private readonly StandInMediaPicker _media = new();
    private readonly MemoryClipboard _clipboard = new();
    private readonly List<Page> _shown = new();
    private readonly Timer _refresh;
    private MauiContext _context = null!;
    private Application _app = null!;
    private Window _window = null!;
    private int _commandStart;

    private DeviceHost(string dataDir, DevicePlatform platform, Action<string> output)
    {
        _output = line =>
        {
            lock (_transcript) _transcript.AppendLine(line);
            output(line);
        };
        Ui = new UiThread(_output);
        Directory.CreateDirectory(dataDir);
        var browser = new StandInBrowser(_output, uri => Ui.Dispatch(() => _app.SendOnAppLinkRequestReceived(uri)));
        SetStatic(typeof(Preferences), "SetDefault", new JsonFileStore(Path.Combine(dataDir, "preferences.json")));
        SetStatic(typeof(SecureStorage), "SetDefault", new JsonFileStore(Path.Combine(dataDir, "secure-storage.json")));
        SetStatic(typeof(Clipboard), "SetDefault", _clipboard);
        SetStatic(typeof(Browser), "SetDefault", browser);
        SetStatic(typeof(WebAuthenticator), "SetDefault", browser);
        SetStatic(typeof(MediaPicker), "SetDefault", _media);
        SetStatic(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo(platform));
        SetStatic(typeof(AppInfo), "SetCurrent", new StandInAppInfo(typeof(App).Assembly));
        SetStatic(typeof(MainThread), "SetCustomImplementation",
            new Func<bool>(() => Ui.IsUiThread), new Action<Action>(a => Ui.Dispatch(a)));
        DispatcherProvider.SetCurrent(Ui);

        Ui.Invoke(StartApp);
        _refresh = new Timer(_ => Ui.Dispatch(() => Refresh()), null, 0, 100);
    }

    public UiThread Ui { get; }

    public IServiceProvider Services => _context.Services;

    /// <summary>Starts the app on a phone whose storage lives in dataDir.</summary>
    public static DeviceHost Start(string dataDir, DevicePlatform platform, Action<string> output) =>
        new(dataDir, platform, output);

    private bool StartApp()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        _context = new MauiContext(new AlertingServices(mauiApp.Services, ShowAlert));
        _app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        _app.DescendantAdded += (_, e) => { if (e.Element is Page page) Attach(page); };
        _window = (Window)((IApplication)_app).CreateWindow(new ActivationState(_context));
        var handler = new StandInWindowHandler();
        handler.SetMauiContext(_context);
        _window.Handler = handler;
        ((IWindow)_window).Created();
        ((IWindow)_window).Activated();
        return true;
    }

    /// <summary>The page on top: the modal stack first, then the navigation stack, then the Shell's page.</summary>
    public Page? TopPage()
    {
        if (_window.Navigation.ModalStack.LastOrDefault() is { } modal)
            return modal;
        return _window.Page switch
        {
            Shell shell when shell.Navigation.NavigationStack.Count > 1 => shell.Navigation.NavigationStack[^1],
            Shell shell => shell.CurrentPage,
            NavigationPage nav => nav.CurrentPage,
            var page => page,
        };
    }

    /// <summary>Gives each page that shows a handler and its Appearing; prints the screen when it changes.</summary>
    private bool Refresh()
    {
        if (_window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController content })
            content.GetOrCreateContent();
        var top = TopPage();
        var shown = new[] { _window.Page, top }.OfType<Page>().Distinct().ToList();
        foreach (var page in _shown.Except(shown).ToList())
            page.SendDisappearing();
        foreach (var page in shown)
        {
            Attach(page);
            // This runs on every 100 ms refresh for each shown page, while a phone raises
            // Appearing once when a page comes on screen. MAUI's Page ignores repeat calls while
            // it already counts as appeared.
            page.SendAppearing();
        }

        var changed = !shown.SequenceEqual(_shown);
        _shown.Clear();
        _shown.AddRange(shown);
        if (changed)
            _output(ScreenText());
        return changed;
    }

    /// <summary>The platform makes a page's views when the page is pushed, before it is navigated to.</summary>
    private void Attach(Page page)
    {
        // Only WebViews get their own handler, other controls get none, and the page gets a
        // generic one. On a phone, each view gets its own platform handler.
        foreach (var web in Descendants(page).OfType<WebView>().Where(w => w.Handler is null))
            Attach(web, new StandInWebViewHandler());
        if (page.Handler is null)
            Attach(page, new StandInViewHandler());
    }

    private void Attach(VisualElement element, IViewHandler handler)
    {
        handler.SetMauiContext(_context);
        element.Handler = handler;
    }

    public string ScreenText()
    {
        var top = TopPage();
        if (top is null)
            return "=== (no page) ===";
        var text = new StringBuilder($"=== {top.Title} ({top.GetType().Name}) ===\n");
        Describe(top, text);
        if (_window.Page is Shell)
            text.AppendLine("[menu] " + string.Join(" | ", MenuItems().Select(m => m.Title)));
        return text.ToString().TrimEnd();
    }

    private static void Describe(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        var line = element switch
        {
            Label label => label.Text ?? label.FormattedText?.ToString(),
            Button button => $"[button] {button.Text}" + (button.IsEnabled ? "" : " (disabled)"),
            Entry entry => $"[entry {entry.StyleId}] {entry.Text}" + (string.IsNullOrEmpty(entry.Text) ? $"({entry.Placeholder})" : ""),
            Editor editor => $"[editor {editor.StyleId}] {editor.Text}",
            Picker picker => $"[picker {picker.StyleId}] {picker.Title}: " + string.Join(", ",
                picker.Items.Select((item, i) => i == picker.SelectedIndex ? $"*{item}*" : item)),
            DatePicker date => $"[date {date.StyleId}] {date.Date:dd.MM.yyyy}",
            ActivityIndicator { IsRunning: true } => "[busy]",
            Image { Source: FileImageSource file } => $"[image {file.File}]",
            WebView web => $"[web] {(web.Source as UrlWebViewSource)?.Url}\n[web user agent] " +
                           (web.Handler?.PlatformView as Android.Webkit.WebView)?.Settings.UserAgentString,
            _ => null,
        };
        if (line is not null)
            text.AppendLine(line);

        if (element is ItemsView { ItemsSource: IEnumerable items } list)
        {
            var index = 0;
            foreach (var item in items)
            {
                var itemText = new StringBuilder();
                if (list.ItemTemplate?.CreateContent() is View view)
                {
                    view.BindingContext = item;
                    Describe(view, itemText);
                }
                text.AppendLine($"[item {index++}] " + itemText.ToString().Trim().Replace("\n", " · "));
            }
            return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Describe(child, text);
    }

    private static IEnumerable<Element> Descendants(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()
        .SelectMany(child => Descendants(child).Prepend(child));

    /// <summary>Carries out one typed command; false when it could not.</summary>
    public bool Execute(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return true;
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        if (parts[0] != "wait")
            lock (_transcript) _commandStart = _transcript.Length;
        switch (parts[0])
        {
            case "screen":
                _output(Ui.Invoke(ScreenText));
                return true;
            case "wait":
                var last = arg.LastIndexOf(' ');
                return last > 0 && int.TryParse(arg[(last + 1)..], out var seconds)
                    ? Wait(arg[..last], seconds)
                    : Wait(arg);
            case "photo":
                _media.PhotoPath = Path.GetFullPath(arg);
                return true;
            case "clipboard":
                _output("[clipboard] " + _clipboard.GetTextAsync().Result);
                return true;
            default:
                var result = Ui.Invoke(() => UiCommand(parts[0], arg));
                if (result is not null)
                    _output(result);
                return result is null;
        }
    }

    /// <summary>Runs on the UI thread; returns what went wrong, or null.</summary>
    private string? UiCommand(string command, string arg)
    {
        // The page on top has its handler and Appearing before it takes input, as on a phone.
        Refresh();
        var page = TopPage();
        switch (command)
        {
            case "tap":
                var button = page is null ? null : Descendants(page).OfType<Button>().FirstOrDefault(b => b.Text == arg && IsShown(b));
                if (button is not null)
                {
                    if (!button.IsEnabled)
                        return $"'{arg}' is disabled";
                    button.SendClicked();
                    return null;
                }
                if (MenuItems().FirstOrDefault(m => m.Title == arg) is not IMenuItemController menuItem)
                    return $"no button or menu item '{arg}'";
                menuItem.Activate();
                return null;
            case "type":
                var typeArgs = arg.Split(' ', 2);
                if (page?.FindByName(typeArgs[0]) is not InputView input)
                    return $"no entry '{typeArgs[0]}'";
                input.Text = typeArgs.Length > 1 ? typeArgs[1] : "";
                return null;
            case "pick":
                var pickArgs = arg.Split(' ');
                if (page?.FindByName(pickArgs[0]) is not Picker picker || pickArgs.Length < 2 || !int.TryParse(pickArgs[1], out var pickIndex))
                    return $"no picker '{pickArgs[0]}' or index";
                picker.SelectedIndex = pickIndex;
                return null;
            case "select":
                var list = page is null ? null : Descendants(page).OfType<SelectableItemsView>().FirstOrDefault(IsShown);
                var items = (list?.ItemsSource as IEnumerable)?.Cast<object>().ToList();
                if (list is null || items is null || !int.TryParse(arg, out var index) || index < 0 || index >= items.Count)
                    return $"no item {arg}";
                list.SelectedItem = items[index];
                return null;
            case "back":
                if (!((IWindow)_window).BackButtonClicked())
                    _output("[back] not handled by the app: the phone would leave it");
                return null;
            case "link":
                _app.SendOnAppLinkRequestReceived(new Uri(arg));
                return null;
            default:
                return $"unknown command '{command}'";
        }
    }

    /// <summary>The Shell's flyout menu items.</summary>
    private IEnumerable<ShellItem> MenuItems() =>
        (_window.Page as Shell)?.Items.Where(i => i is IMenuItemController) ?? [];

    private static bool IsShown(VisualElement element)
    {
        for (Element? e = element; e is not null; e = e.Parent)
            if (e is VisualElement { IsVisible: false })
                return false;
        return true;
    }

    /// <summary>Waits until the text is on the screen or was printed since the last command other than a wait.</summary>
    public bool Wait(string text, int seconds = 10)
    {
        var start = _commandStart;
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Ui.Invoke(Refresh);
            string printed;
            lock (_transcript) printed = _transcript.ToString(start, _transcript.Length - start);
            var screen = Ui.Invoke(ScreenText);
            if (screen.Contains(text) || printed.Contains(text))
            {
                _output($"[wait] found '{text}'");
                return true;
            }
            Thread.Sleep(100);
        }
        _output($"[wait] timed out after {seconds} s: '{text}' is not on the screen\n" + Ui.Invoke(ScreenText));
        return false;
    }

    public string Transcript()
    {
        lock (_transcript) return _transcript.ToString();
    }

    private Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        // Every alert is printed and answered at once with true, as if its button were tapped. On
        // a phone, DisplayAlert waits for the user's choice.
        _output($"[alert] {alert.Title}: {alert.Message} [{alert.Accept ?? alert.Cancel}]");
        return Task.FromResult(true);
    }

    /// <summary>
    /// The app's process ends: its pages disappear (so they leave the app's static events) and the
    /// screen stops; the UI thread stays, idle, for work still posted to it.
    /// </summary>
    public void Dispose()
    {
        _refresh.Dispose();
        Ui.Invoke(() =>
        {
            _shown.ForEach(page => page.SendDisappearing());
            return true;
        });
    }

    private static void SetStatic(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    /// <summary>The app's services, plus the alert that MAUI asks the platform for.</summary>
    private sealed class AlertingServices(IServiceProvider inner, Func<Page, AlertArguments, Task<bool>> alert)
        : IServiceProvider, IKeyedServiceProvider
    {
        private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            AlertKey.Equals(serviceKey) && serviceType == alert.GetType()
                ? alert
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType}");
    }

    private sealed class StandInWindowHandler() : ElementHandler<IWindow, object>(
        new PropertyMapper<IWindow, StandInWindowHandler>(), new CommandMapper<IWindow, StandInWindowHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class StandInViewHandler() : ViewHandler<IView, object>(
        new PropertyMapper<IView, StandInViewHandler>(), new CommandMapper<IView, StandInViewHandler>())
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>Its platform view is the Android stand-in WebView; it has no script engine, so scripts give no result.</summary>
    private sealed class StandInWebViewHandler() : ViewHandler<IWebView, Android.Webkit.WebView>(
        new PropertyMapper<IWebView, StandInWebViewHandler>(),
        new CommandMapper<IWebView, StandInWebViewHandler>
        {
            [nameof(IWebView.EvaluateJavaScriptAsync)] = (_, _, request) => (request as EvaluateJavaScriptAsyncRequest)?.TrySetResult(null!),
        })
    {
        // A fixed user agent; a real Android WebView reports one built from the device and its
        // WebView version.
        protected override Android.Webkit.WebView CreatePlatformView() =>
            new() { Settings = { UserAgentString = "Mozilla/5.0 (Linux; Android 14; Stand-in phone) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Mobile Safari/537.36" } };
    }
}
