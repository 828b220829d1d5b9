using System.Windows;

namespace Pelretia.Telemetry.Views;

/// <summary>
/// The in-game display; OverlayController shows, places and feeds it.
/// </summary>
public partial class OverlayWindow : Window
{
    public OverlayWindow() => InitializeComponent();
}
