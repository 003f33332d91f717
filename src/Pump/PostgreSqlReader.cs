using Npgsql;

namespace service;

/// <summary>One row of the source database's radio_locations table.</summary>
public record RadioLocation(long Id, string RadioId, string? RadioName, string? GroupGuid,
    double Latitude, double Longitude, DateTime RecordedAt);

/// <summary>
/// Reads a PostgreSQL source database: radio_groups (guid, alias) and radio_locations, whose
/// increasing id is the pump's cursor. The schema setting becomes the search path.
/// </summary>
public sealed class PostgreSqlReader : IDisposable
{
    readonly NpgsqlConnection _connection;

    public PostgreSqlReader(RouteConfiguration cfg)
    {
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = cfg.Hostname,
            Database = cfg.DatabaseName,
            Username = cfg.Username,
            Password = cfg.Password,
            Timeout = cfg.ConnectionTimeoutSeconds,
            CommandTimeout = cfg.CommandTimeoutSeconds,
        };
        if (!string.IsNullOrWhiteSpace(cfg.DatabaseSchema)) csb.SearchPath = cfg.DatabaseSchema;
        _connection = new NpgsqlConnection(csb.ConnectionString);
    }

    public TestResult TestConnection()
    {
        try
        {
            var groups = (long)Command("SELECT count(*) FROM radio_groups").ExecuteScalar()!;
            var locations = (long)Command("SELECT count(*) FROM radio_locations").ExecuteScalar()!;
            return new TestResult(true, $"Connected: {groups} groups, {locations} radio locations.");
        }
        catch (NpgsqlException ex)
        {
            return new TestResult(false, ex.Message);
        }
    }

    public List<GroupAlias> GetGroupAliases()
    {
        var list = new List<GroupAlias>();
        using var rows = Command("SELECT guid::text, alias FROM radio_groups ORDER BY alias").ExecuteReader();
        while (rows.Read()) list.Add(new GroupAlias { guid = rows.GetString(0), alias = rows.GetString(1) });
        return list;
    }

    /// <summary>Up to <paramref name="limit"/> rows with an id above <paramref name="afterId"/>, in id order.</summary>
    public List<RadioLocation> ReadAfter(long afterId, int limit)
    {
        var cmd = Command("SELECT id, radio_id, radio_name, group_guid::text, latitude, longitude, recorded_at " +
                          "FROM radio_locations WHERE id > @after ORDER BY id LIMIT @limit");
        cmd.Parameters.AddWithValue("after", afterId);
        cmd.Parameters.AddWithValue("limit", limit);
        var list = new List<RadioLocation>();
        using var rows = cmd.ExecuteReader();
        while (rows.Read())
        {
            list.Add(new RadioLocation(rows.GetInt64(0), rows.GetString(1),
                rows.IsDBNull(2) ? null : rows.GetString(2), rows.IsDBNull(3) ? null : rows.GetString(3),
                rows.GetDouble(4), rows.GetDouble(5), rows.GetDateTime(6)));
        }
        return list;
    }

    NpgsqlCommand Command(string sql)
    {
        if (_connection.State != System.Data.ConnectionState.Open) _connection.Open();
        return new NpgsqlCommand(sql, _connection);
    }

    public void Dispose() => _connection.Dispose();
}
