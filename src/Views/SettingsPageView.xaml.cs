/*
 * WPF user control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Pelretia.Telemetry.Views;

public partial class SettingsPageView : UserControl
{
    public SettingsPageView() => InitializeComponent();
}
