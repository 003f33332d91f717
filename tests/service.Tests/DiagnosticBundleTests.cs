/*
 * Checks that DiagnosticBundle.Create packs the saved settings, the cursor, metadata and the NLog
 * file into zip bytes with exactly four entries. The saved settings hold a database password and a
 * destination API key, and no entry may keep either.
 */
using System.IO.Compression;

namespace service.Tests;

public class DiagnosticBundleTests
{
    [Fact]
    public void Holds_the_log_the_redacted_settings_the_cursor_and_metadata()
    {
        var logFile = Path.Combine(StandIns.TempFolder(), "service.log");
        StandIns.LogTo(logFile);
        File.WriteAllText(logFile, "2026-12-01 06:00:00.0000 Info service.Program Service starting\n");
        var config = new ConfigService(StandIns.TempFolder());
        var cfg = StandIns.Config("public", new GundiConnection { ConnectionName = "Main", ApiKey = "api-key-secret" });
        cfg.Password = "db-password-secret";
        config.SaveRouteConfig(cfg);
        config.SaveCursor(17);

        var bytes = DiagnosticBundle.Create(config, new LogService.LogService(), new UpdateService("feed", null));

        using var zip = new ZipArchive(new MemoryStream(bytes));
        var entries = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Equal(["metadata.txt", "routeconfig.json", "service.log", "state.json"], entries.Keys.Order());
        Assert.Contains("Service starting", entries["service.log"]);
        Assert.Contains("17", entries["state.json"]);
        Assert.Contains("Service version: 1.0.0", entries["metadata.txt"]);
        Assert.Contains("\"ConnectionName\": \"Main\"", entries["routeconfig.json"]);
        // Both secret values written above contain the word "secret", so this one check covers the
        // password and the API key in every entry, the log included.
        Assert.All(entries.Values, text => Assert.DoesNotContain("secret", text));
    }
}
