using System.Windows;

namespace Pelretia.Telemetry;

public partial class App : Application
{
}
