// Part of the device stand-in: the phone's services that the app calls through Essentials' static
// Default/Current (Preferences, SecureStorage, Clipboard, DeviceInfo, AppInfo, Browser,
// WebAuthenticator, MediaPicker). Storage is kept as JSON files in the --data folder.
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Media;

[assembly: InternalsVisibleTo("BrisaRa.Mobile.Tests")]

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets the FileResult subclass made at run time override Essentials' internal member.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
    {
        public string AssemblyName { get; } = assemblyName;
    }
}

namespace BrisaRa.Device
{
    /// <summary>A string map kept as a JSON file: the phone's Preferences and SecureStorage.</summary>
    internal sealed class JsonFileStore(string path) : IPreferences, ISecureStorage
    {
        /// <summary>
        /// SecureStorage values sit unencrypted in secure-storage.json, unlike MAUI's
        /// SecureStorage, which protects them with the platform key store.
        /// </summary>
        private readonly Dictionary<string, string> _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!
            : new();

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_values) return _values.ContainsKey(Key(key, sharedName));
        }

        public void Remove(string key, string? sharedName = null) => Change(v => v.Remove(Key(key, sharedName)));

        /// <summary>
        /// With no sharedName the prefix is empty, so Clear() also removes keys of every shared
        /// name. MAUI's Preferences.Clear() empties only the default store.
        /// </summary>
        public void Clear(string? sharedName = null) =>
            Change(v => { foreach (var k in v.Keys.Where(k => k.StartsWith(Key("", sharedName))).ToList()) v.Remove(k); });

        public void Set<T>(string key, T value, string? sharedName = null) =>
            Change(v => v[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_values)
                return _values.TryGetValue(Key(key, sharedName), out var raw)
                    ? (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue;
        }

        public Task<string?> GetAsync(string key) => Task.FromResult(Get<string?>(key, null));

        public Task SetAsync(string key, string value)
        {
            Set(key, value);
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            var had = ContainsKey(key);
            Remove(key, null);
            return had;
        }

        public void RemoveAll() => Clear();

        private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

        private void Change(Action<Dictionary<string, string>> change)
        {
            lock (_values)
            {
                change(_values);
                File.WriteAllText(path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }

    internal sealed class MemoryClipboard : IClipboard
    {
        /// <summary>
        /// The text lives only in this object and is lost when the host ends, unlike the phone's
        /// system clipboard.
        /// </summary>
        private string? _text;

        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public Task SetTextAsync(string? text)
        {
            _text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(_text);
    }

    internal sealed class StandInDeviceInfo(DevicePlatform platform) : IDeviceInfo
    {
        public string Model => "Stand-in phone";
        public string Manufacturer => "stubs/Device";
        public string Name => "device";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => platform;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>The app's version is its assembly's (the csproj's Version).</summary>
    internal sealed class StandInAppInfo(Assembly app) : IAppInfo
    {
        public string PackageName => "tr.brisara.mobile";
        public string Name => "BrisaRa";
        public Version Version => app.GetName().Version!;
        public string VersionString => Version.ToString(3);
        public string BuildString => Version.Revision.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Does nothing here; MAUI opens the app's page in the system settings.
        /// </summary>
        public void ShowSettingsUI() { }
        /// <summary>
        /// Always Light, whatever the host uses; MAUI reports the device's current theme.
        /// </summary>
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    /// <summary>
    /// The system browser: fetches the page itself and follows http redirects. A redirect to
    /// another scheme (brisara://...) is handed to the app as the OS does with an intent.
    /// </summary>
    internal sealed class StandInBrowser(Action<string> output, Action<Uri> openApp) : IBrowser, IWebAuthenticator
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            _ = Task.Run(async () =>
            {
                if (await FollowAsync(uri) is { } appLink)
                    openApp(appLink);
            });
            return Task.FromResult(true);
        }

        public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options) =>
            AuthenticateAsync(options, CancellationToken.None);

        /// <summary>
        /// ct is never checked, and options.CallbackUrl is ignored: the first redirect to any
        /// non-http scheme counts as the callback. MAUI's WebAuthenticator waits for the callback
        /// scheme the app registered.
        /// </summary>
        public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions options, CancellationToken ct)
        {
            var callback = await FollowAsync(options.Url!) ?? throw new TaskCanceledException("browser closed");
            var properties = new Dictionary<string, string>();
            foreach (var pair in callback.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                properties[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return new WebAuthenticatorResult(properties);
        }

        /// <summary>Returns the first redirect to a non-http scheme, or null when the page stays in the browser.</summary>
        private async Task<Uri?> FollowAsync(Uri uri)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            try
            {
                for (var hops = 0; hops < 10; hops++)
                {
                    using var response = await http.GetAsync(uri);
                    output($"[browser] GET {uri} -> {(int)response.StatusCode}");
                    if (response.Headers.Location is not { } location)
                    {
                        output("[browser] " + await response.Content.ReadAsStringAsync());
                        return null;
                    }

                    uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                        return uri;
                }
            }
            catch (HttpRequestException ex)
            {
                output("[browser] " + ex.Message);
            }
            return null;
        }
    }

    /// <summary>Camera and gallery both give the file named by the last "photo" command.</summary>
    internal sealed class StandInMediaPicker : IMediaPicker
    {
        public string? PhotoPath { get; set; }

        public bool IsCaptureSupported => true;

        public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(Photo());

        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(Photo());

        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
            Task.FromResult(Photo() is { } photo ? new List<FileResult> { photo } : new List<FileResult>());

        /// <summary>
        /// Video is not offered here; on a phone these pick or record a video.
        /// </summary>
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();

        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();

        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();

        private FileResult? Photo()
        {
            // With no photo set this gives null, which the app sees as the user cancelling the
            // picker.
            if (PhotoPath is null)
                return null;
            var type = Path.GetExtension(PhotoPath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".txt" => "text/plain",
                _ => "application/octet-stream",
            };
            return DeviceFileResult.Create(PhotoPath, type);
        }
    }

    /// <summary>
    /// FileResult.OpenReadAsync throws on plain net10.0; a subclass made at run time overrides its
    /// internal PlatformOpenReadAsync to open FullPath.
    /// </summary>
    public static class DeviceFileResult
    {
        private static readonly Lazy<Type> ResultType = new(Build);

        public static FileResult Create(string path, string contentType) =>
            (FileResult)Activator.CreateInstance(ResultType.Value, path, contentType)!;

        public static Task<Stream> Open(string path) => Task.FromResult<Stream>(File.OpenRead(path));

        private static Type Build()
        {
            var name = new AssemblyName("DeviceFileResults");
            var assembly = AssemblyBuilder.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!,
                [typeof(FileBase).Assembly.GetName().Name!]));
            var type = assembly.DefineDynamicModule(name.Name!)
                .DefineType("DeviceFileResult", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));

            Type[] args = [typeof(string), typeof(string)];
            var il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, args).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor(args)!);
            il.Emit(OpCodes.Ret);

            var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var open = type.DefineMethod(baseOpen.Name,
                MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                typeof(Task<Stream>), Type.EmptyTypes);
            il = open.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetMethod!);
            il.Emit(OpCodes.Call, typeof(DeviceFileResult).GetMethod(nameof(Open))!);
            il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(open, baseOpen);
            return type.CreateType();
        }
    }
}
