using System.Text.Json;

namespace service;

/// <summary>
/// Reads and writes the files of the data folder: the settings (routeconfig.json) and the pump's
/// cursor (state.json), the id of the last radio location sent.
/// </summary>
public class ConfigService
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public ConfigService(string dataFolder)
    {
        DataFolder = dataFolder;
        Directory.CreateDirectory(dataFolder);
    }

    public string DataFolder { get; }
    public string ConfigFilePath => Path.Combine(DataFolder, "routeconfig.json");
    public string StateFilePath => Path.Combine(DataFolder, "state.json");

    /// <summary>The saved settings, or fresh unconfigured ones when no file has been written.</summary>
    public RouteConfiguration LoadRouteConfig()
    {
        if (!File.Exists(ConfigFilePath)) return new RouteConfiguration();
        return JsonSerializer.Deserialize<RouteConfiguration>(File.ReadAllText(ConfigFilePath), JsonOptions)
               ?? new RouteConfiguration();
    }

    public void SaveRouteConfig(RouteConfiguration cfg) => File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(cfg, JsonOptions));

    /// <summary>The id of the last radio location sent; 0 before the first batch.</summary>
    public long LoadCursor()
    {
        if (!File.Exists(StateFilePath)) return 0;
        return JsonSerializer.Deserialize<CursorState>(File.ReadAllText(StateFilePath))?.Cursor ?? 0;
    }

    public void SaveCursor(long cursor) => File.WriteAllText(StateFilePath, JsonSerializer.Serialize(new CursorState(cursor), JsonOptions));

    record CursorState(long Cursor);
}
