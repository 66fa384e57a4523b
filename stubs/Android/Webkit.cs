// Stand-in for the two Android.Webkit types that AppWebPage uses; the phone is not here.
// The device stand-in (stubs/Device) hands one of these to the app as a WebView's platform view.
namespace Android.Webkit;

public class WebView
{
    public WebSettings Settings { get; } = new();
}

public class WebSettings
{
    public string? UserAgentString { get; set; }
}
