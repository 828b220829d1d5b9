using System.Windows;

namespace Pelretia.Telemetry;

/// <summary>
/// Shows the Settings page's update download; its DataContext is that page.
/// </summary>
public partial class UpdateProgressWindow : Window
{
    public UpdateProgressWindow() => InitializeComponent();
}
