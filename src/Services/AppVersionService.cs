/*
 * Reads the app's version string and the device platform from MAUI Essentials.
 */
namespace BrisaRa.Mobile.Services;

public sealed class AppVersionService
{
    public string AppVersion => AppInfo.Current.VersionString;

    public DevicePlatform Platform => DeviceInfo.Current.Platform;
}
