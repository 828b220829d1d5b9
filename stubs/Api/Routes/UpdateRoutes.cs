// Stand-in for the backend's version and update routes: the API's compatibility, the newest client
// release and its installer. The installer is the stand-in file Updates/PELRETIA-Dispatch.msi; its size
// and SHA-256 are computed from the file, so the client checks its download against real values.
using System.Security.Cryptography;

namespace Pelretia.Telemetry.Stubs.Backend;

public static class UpdateRoutes
{
    public static void MapUpdates(this WebApplication app)
    {
        // By default the newest release is the client's own version, so nothing is offered and an
        // update check at start-up stays quiet; "--release 1.21.0" offers a newer one.
        var release = app.Configuration["release"] ?? "1.20.2";
        var installerName = $"PELRETIA-Dispatch-{release}.msi";
        var installer = Path.Combine(AppContext.BaseDirectory, "Updates", "PELRETIA-Dispatch.msi");

        app.MapGet("version", () => Api.Ok(new
        {
            apiVersion = Api.Version,
            minimumClientVersion = "1.18.0",
            capabilities = new[] { "portable-telemetry-signatures", "diagnostic-health", "live-fleet-map", "fleet-signal-alerts" }
        }));

        app.MapGet("updates/latest", () =>
        {
            var bytes = File.ReadAllBytes(installer);
            return Api.Ok(new { version = release, downloadUrl = $"updates/files/{installerName}", sha256 = Convert.ToHexString(SHA256.HashData(bytes)), size = bytes.Length });
        });

        app.MapGet("updates/files/{name}", (string name) =>
            name == installerName ? Results.File(installer, "application/x-msi", installerName) : Api.NotFound());
    }
}
