using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Pelretia.Telemetry.Services;

/// <summary>
/// Reads the player's garage from the newest game save and sends it to the fleet.
/// </summary>
public sealed class ScsGarageSyncService(DesktopApiClient api, string documentsDirectory)
{
    private static readonly (string Game, string Folder)[] Games =
        [("ETS2", "Euro Truck Simulator 2"), ("ATS", "American Truck Simulator")];

    // The truck's own accessory points at its definition folder, e.g. ".../truck/scania.s_2016/data.sii".
    private static readonly Regex TruckPath = new(@"/def/vehicle/truck/([^/]+)/");

    public async Task<ScsGarageSyncResponse> SyncAsync(string companyId)
    {
        // Saves run to many megabytes, so they are read off the calling (UI) thread.
        var profile = await Task.Run(ReadNewestSave);
        return await api.PostAsync<ScsGarageSyncResponse>($"fleet/garage-sync?companyId={Uri.EscapeDataString(companyId)}", profile);
    }

    /// <summary>
    /// Takes the newest <c>profiles/&lt;id&gt;/save/&lt;slot&gt;/game.sii</c> of either game. Only a
    /// save the game wrote as text can be read; an encrypted or binary one is reported, not decoded.
    /// </summary>
    private ScsGarageProfile ReadNewestSave()
    {
        var newest = Games
            .Select(game => (game.Game, Profiles: Path.Combine(documentsDirectory, game.Folder, "profiles")))
            .Where(game => Directory.Exists(game.Profiles))
            .SelectMany(game => Directory.EnumerateFiles(game.Profiles, "game.sii", SearchOption.AllDirectories)
                .Select(path => (game.Game, File: new FileInfo(path))))
            .Where(save => save.File.Directory?.Parent is { Name: "save", Parent: not null })
            .OrderByDescending(save => save.File.LastWriteTimeUtc)
            .FirstOrDefault();
        if (newest.File is null)
            throw new InvalidOperationException("Kein Spielstand von Euro Truck Simulator 2 oder American Truck Simulator gefunden.");

        var slot = newest.File.Directory!;
        using var reader = new StreamReader(newest.File.FullName);
        var head = new char[8];
        if (reader.ReadBlock(head) < head.Length || new string(head) != "SiiNunit")
            throw new InvalidOperationException($"Der neueste Spielstand ({slot.FullName}) ist nicht als Text gespeichert und kann nicht gelesen werden. Bitte im Spiel Spielstände als Text speichern lassen (g_save_format 2) und erneut speichern.");

        var units = ReadUnits(reader);
        var player = units.Values.FirstOrDefault(unit => unit.Type == "player")
            ?? throw new InvalidOperationException("Der Spielstand enthält keinen Spieler.");
        var garageOf = new Dictionary<string, string>();
        foreach (var (id, garage) in units.Where(unit => unit.Value.Type == "garage"))
            foreach (var vehicle in List(garage, "vehicles"))
                garageOf.TryAdd(vehicle, Title(id.Split('.').Last()));
        var current = player.Values.GetValueOrDefault("assigned_truck");

        var vehicles = List(player, "trucks")
            .Where(units.ContainsKey)
            .Select(id => ToVehicle(id, units[id], units, garageOf.GetValueOrDefault(id) ?? string.Empty, id == current))
            .ToList();
        return new ScsGarageProfile(newest.Game, slot.Parent!.Parent!.Name, slot.FullName, new DateTimeOffset(newest.File.LastWriteTimeUtc), vehicles);
    }

    private static ScsGarageVehicle ToVehicle(string id, SiiUnit unit, Dictionary<string, SiiUnit> units, string garage, bool isCurrent)
    {
        var definition = List(unit, "accessories")
            .Select(accessory => TruckPath.Match(units.GetValueOrDefault(accessory)?.Values.GetValueOrDefault("data_path") ?? string.Empty))
            .FirstOrDefault(match => match.Success)?.Groups[1].Value ?? string.Empty;
        var brandAndModel = definition.Split('.', 2);
        // "s_2016" names the model "S"; the year suffix only tells generations apart.
        var model = brandAndModel.Length > 1 ? Regex.Replace(brandAndModel[1], @"_\d{4}$", string.Empty).Replace('_', ' ').ToUpperInvariant() : string.Empty;
        // Plates carry the country after "|" and may hold formatting tags such as <color ...>.
        var plate = Regex.Replace(unit.Values.GetValueOrDefault("license_plate", string.Empty).Split('|')[0], "<[^>]*>", string.Empty).Trim();
        return new ScsGarageVehicle(
            id,
            definition.Length == 0 ? string.Empty : "vehicle." + definition,
            Title(brandAndModel[0]),
            model,
            plate,
            Number(unit, "odometer") + Number(unit, "odometer_float_part"),
            garage,
            isCurrent);
    }

    /// <summary>
    /// The text units of a save, keyed by id ("vehicle : _nameless.1a2b {" opens one, "}" closes
    /// it). Array items keep their "name[i]" keys; quotes around values are dropped.
    /// </summary>
    private static Dictionary<string, SiiUnit> ReadUnits(TextReader reader)
    {
        var units = new Dictionary<string, SiiUnit>(StringComparer.Ordinal);
        Dictionary<string, string>? values = null;
        while (reader.ReadLine() is { } raw)
        {
            var line = raw.Trim();
            if (line.StartsWith('#') || line.StartsWith("//", StringComparison.Ordinal))
                continue;
            if (line.EndsWith('{') && line.Split(':', 2) is [var type, var id])
                units[id.TrimEnd('{').Trim()] = new SiiUnit(type.Trim(), values = new Dictionary<string, string>(StringComparer.Ordinal));
            else if (line == "}")
                values = null;
            else if (values is not null && line.IndexOf(':') is > 0 and var colon)
                values[line[..colon].Trim()] = line[(colon + 1)..].Trim().Trim('"');
        }
        return units;
    }

    private static IEnumerable<string> List(SiiUnit unit, string name) =>
        unit.Values.Where(pair => pair.Key.StartsWith(name + "[", StringComparison.Ordinal)).Select(pair => pair.Value);

    /// <summary>Decimal text, or the game's "&amp;xxxxxxxx" form that writes a float's bits in hex.</summary>
    private static double Number(SiiUnit unit, string key)
    {
        var text = unit.Values.GetValueOrDefault(key, "0");
        return text.StartsWith('&') && int.TryParse(text[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var bits)
            ? BitConverter.Int32BitsToSingle(bits)
            : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    private static string Title(string token) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(token.Replace('_', ' '));

    private sealed record SiiUnit(string Type, Dictionary<string, string> Values);
}
