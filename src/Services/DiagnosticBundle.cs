using System.IO.Compression;
using System.Text.Json;

namespace service;

/// <summary>
/// The zip behind "Download diagnostic bundle": the log file, the settings with the password and
/// every API key redacted, the cursor state and a metadata file. A part that does not exist yet
/// is left out.
/// </summary>
public static class DiagnosticBundle
{
    const string Redacted = "***REDACTED***";

    public static byte[] Create(ConfigService config, LogService.LogService logs, UpdateService updates)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            if (logs.LogFileExists)
            {
                using var log = new FileStream(logs.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var entry = zip.CreateEntry(Path.GetFileName(logs.LogFilePath)).Open();
                log.CopyTo(entry);
            }
            if (File.Exists(config.ConfigFilePath))
            {
                var cfg = config.LoadRouteConfig();
                if (cfg.Password.Length > 0) cfg.Password = Redacted;
                foreach (var conn in cfg.gundiConnections ?? [])
                {
                    if (conn.ApiKey.Length > 0) conn.ApiKey = Redacted;
                }
                AddText(zip, "routeconfig.json", JsonSerializer.Serialize(cfg, ConfigService.JsonOptions));
            }
            if (File.Exists(config.StateFilePath)) zip.CreateEntryFromFile(config.StateFilePath, "state.json");
            AddText(zip, "metadata.txt",
                $"Service version: {updates.CurrentVersion}\n" +
                $"Created (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}\n" +
                $"Machine: {Environment.MachineName}\n" +
                $"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}\n");
        }
        return buffer.ToArray();
    }

    static void AddText(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
