using Microsoft.Win32;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// Adds or removes the program in the current user's Windows start-up entries.
/// </summary>
public sealed class AutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "PELRETIA Dispatch";

    public void SetEnabled(bool enabled)
    {
        // The Run key exists only on Windows; elsewhere (the tests on Linux) there is nothing to switch.
        if (!OperatingSystem.IsWindows()) return;

        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            key.SetValue(EntryName, $"\"{Environment.ProcessPath ?? throw new InvalidOperationException("Der Programmpfad ist unbekannt.")}\"");
        else
            key.DeleteValue(EntryName, throwOnMissingValue: false);
    }
}
