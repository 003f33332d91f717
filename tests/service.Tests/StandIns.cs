using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

// The tests share one stand-in database and one Gundi stand-in, and NLog's configuration is
// process-wide, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace service.Tests;

/// <summary>
/// Where scripts/stand-ins.sh put the stand-ins. Each test gets a schema of its own in the
/// stand-in database, loaded from stubs/source-db.sql, and a data folder of its own.
/// </summary>
static class StandIns
{
    public static string DbHost => Env("SOURCE_DB_HOST", "127.0.0.1");
    public static string DbName => Env("SOURCE_DB_NAME", "radio_source");
    public static string DbUser => Env("SOURCE_DB_USER", "radio");
    public static string DbPassword => Env("SOURCE_DB_PASSWORD", "radio-pass");
    public static string GundiUrl => Env("GUNDI_URL", "http://127.0.0.1:5199");
    public static string[] GundiKeys => Env("GUNDI_KEYS", "key-alpha,key-bravo,key-charlie").Split(',');
    public const string RangersNorth = "6f1c1a52-8d2e-4c55-9a3e-0b7a1f2d4c01";

    static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    public static string NewSchema()
    {
        var schema = "t_" + Guid.NewGuid().ToString("N")[..12];
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "source-db.sql"))) root = Path.GetDirectoryName(root)!;
        Sql(null, $"CREATE SCHEMA {schema}");
        Sql(schema, File.ReadAllText(Path.Combine(root, "stubs", "source-db.sql")));
        return schema;
    }

    public static void Sql(string? schema, string sql)
    {
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = DbHost, Database = DbName, Username = DbUser, Password = DbPassword, SearchPath = schema,
        };
        using var conn = new NpgsqlConnection(csb.ConnectionString);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    public static RouteConfiguration Config(string schema, params GundiConnection[] destinations) => new()
    {
        DatabaseType = RadioDataPumpService.supportedReaders[0],
        Hostname = DbHost, DatabaseName = DbName, Username = DbUser, Password = DbPassword,
        DatabaseSchema = schema, IntervalMs = "100", gundiConnections = destinations.ToList(),
    };

    /// <summary>Everything the Gundi stand-in has accepted with this key.</summary>
    public static async Task<List<JsonElement>> Received(string key)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, GundiUrl + "/v2/observations/");
        request.Headers.Add("apikey", key);
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<List<JsonElement>>())!;
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("service-tests-").FullName;

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>Points NLog's file target at <paramref name="logFile"/>, as nlog.config does in the service.</summary>
    public static void LogTo(string logFile)
    {
        var config = new NLog.Config.LoggingConfiguration();
        config.AddRuleForAllLevels(new NLog.Targets.FileTarget("file") { FileName = logFile });
        NLog.LogManager.Configuration = config;
    }
}
