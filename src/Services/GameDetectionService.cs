/*
 * Checks the two process names in a fixed order and reports the first one that is running, with a
 * display name, its process name and a window handle; when neither is running it returns null.
 */
using System;
using System.Linq;
using System.Diagnostics;

namespace Pelretia.Telemetry.Services
{
    public sealed class GameDetectionService
    {
        public DetectedGame? Detect()
        {
            var euroTrucks2Handle = DetectProcess("eurotrucks2");
            if (euroTrucks2Handle is not null)
                return new DetectedGame("Euro Truck Simulator 2", "eurotrucks2", euroTrucks2Handle.Value);

            var americanTrucksHandle = DetectProcess("amtrucks");
            if (americanTrucksHandle is not null)
                return new DetectedGame("American Truck Simulator", "amtrucks", americanTrucksHandle.Value);

            return null;
        }

        private static nint? DetectProcess(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            try
            {
                if (processes.Length == 0)
                    return null;

                // Prefers an instance that has a main window; otherwise it takes the first
                // instance's handle, which can be zero.
                var gameProcess = processes.FirstOrDefault(process => process.MainWindowHandle != IntPtr.Zero);
                return gameProcess?.MainWindowHandle ?? processes[0].MainWindowHandle;
            }
            finally
            {
                // The handle is held as a value before this runs, so every Process object can be
                // disposed on both return paths.
                foreach (var process in processes)
                    process.Dispose();
            }
        }
    }
}
