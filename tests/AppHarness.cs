using System.Net;
using System.Net.Sockets;
using BrisaRa.Device;
using BrisaRa.StubServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaRa.Mobile.Tests;

/// <summary>
/// The app on the device stand-in against the server stand-in, both started inside the test run.
/// A fault answers a request in the server's place: (status, envelope) or null to let it through.
/// </summary>
public sealed class AppHarness : IAsyncDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "brisara-test-" + Guid.NewGuid().ToString("N"));
    private readonly int _port = FreePort();
    private readonly DevicePlatform _platform;
    private WebApplication? _server;

    private AppHarness(DevicePlatform platform) => _platform = platform;

    public string Url => $"http://127.0.0.1:{_port}";
    public DeviceHost Device { get; private set; } = null!;
    public List<string> Requests { get; } = new();
    public Func<HttpContext, (int Status, object Body)?>? Fault { get; set; }

    /// <summary>Starts the server for the user, then the app, and saves the server address in Settings.</summary>
    public static async Task<AppHarness> StartAsync(string user = "ayse@ornek.com.tr", DevicePlatform? platform = null, bool saveServer = true)
    {
        var harness = new AppHarness(platform ?? DevicePlatform.Android);
        await harness.RestartServerAsync(user);
        harness.Restart();
        if (saveServer)
            harness.Run("wait (LoginPage)", "back", "type ServerEntry " + harness.Url + "/", "tap Kaydet");
        return harness;
    }

    /// <summary>Signs in with the button on LoginPage and waits for what follows it.</summary>
    public static async Task<AppHarness> SignedInAsync(string user, string until)
    {
        var harness = await StartAsync(user);
        harness.Run("tap Giriş", "wait (LoginPage)", "tap Uygulamaya Giriş", "wait " + until);
        return harness;
    }

    /// <summary>A new process on the same phone: the stored data stays.</summary>
    public void Restart()
    {
        Device?.Dispose();
        Device = DeviceHost.Start(_data, _platform, _ => { });
    }

    /// <summary>A new server on the same port: its in-memory tokens are gone.</summary>
    public async Task RestartServerAsync(string user)
    {
        if (_server is not null)
            await _server.DisposeAsync();
        _server = StubServerApp.Create(["--urls", Url, "--user", user]);
        _server.Use(async (ctx, next) =>
        {
            lock (Requests) Requests.Add($"{ctx.Request.Method} {ctx.Request.Path}");
            if (Fault?.Invoke(ctx) is { } fault)
                await Results.Json(fault.Body, statusCode: fault.Status).ExecuteAsync(ctx);
            else
                await next(ctx);
        });
        await _server.StartAsync();
    }

    public void Run(params string[] commands)
    {
        foreach (var command in commands)
            Assert.True(Device.Execute(command), $"'{command}' failed:\n{Device.Transcript()}\n{Mobile.Services.AuthDiagnosticLog.GetText()}");
    }

    public string Screen() => Device.Ui.Invoke(Device.ScreenText);

    public T Service<T>() where T : notnull => Device.Services.GetRequiredService<T>();

    /// <summary>Runs an app call on the UI thread, where the app makes it.</summary>
    public Task<T> OnUi<T>(Func<Task<T>> call) => Device.Ui.Invoke(call);

    public async ValueTask DisposeAsync()
    {
        Device.Dispose();
        if (_server is not null)
            await _server.DisposeAsync();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
