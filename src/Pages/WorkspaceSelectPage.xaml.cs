/*
 * Lists workspace options and hands the tapped one to the navigator, which opens it using this
 * page's Navigation. While a launch runs, a busy flag, a disabled list and a spinner block a
 * second launch.
 */
using BrisaRa.Mobile.Api;
using BrisaRa.Mobile.Services;

namespace BrisaRa.Mobile.Pages;

/// <summary>
/// Birden fazla aktif abonelik olduğunda gösterilen tek-seçim ekranı.
/// Seçilen seçenek için web client açılır.
/// </summary>
public partial class WorkspaceSelectPage : ContentPage
{
    private readonly MobileWorkspaceNavigator _navigator;
    private IReadOnlyList<MobileWorkspaceOptionDto> _options = Array.Empty<MobileWorkspaceOptionDto>();
    private bool _busy;

    public WorkspaceSelectPage(MobileWorkspaceNavigator navigator)
    {
        InitializeComponent();
        _navigator = navigator;
    }

    public void SetOptions(IReadOnlyList<MobileWorkspaceOptionDto> options)
    {
        _options = options;
        OptionsList.ItemsSource = options;
    }

    private async void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made during a launch and the empty selection raised when the list is
        // reset.
        if (_busy || e.CurrentSelection.FirstOrDefault() is not MobileWorkspaceOptionDto option)
            return;

        _busy = true;
        OptionsList.IsEnabled = false;
        Busy.IsVisible = Busy.IsRunning = true;
        try
        {
            await _navigator.LaunchAndOpenWebAsync(Navigation, option);
        }
        finally
        {
            // Clearing the selection lets the same option be picked again. The SelectionChanged it
            // raises is ignored because _busy is still true.
            OptionsList.SelectedItem = null;
            Busy.IsVisible = Busy.IsRunning = false;
            OptionsList.IsEnabled = true;
            _busy = false;
        }
    }
}
