namespace service;

/// <summary>
/// The saved settings: the source database the pump reads and the Gundi destinations it writes
/// to. A null DatabaseType means the service has not been set up yet.
/// </summary>
public class RouteConfiguration
{
    public string Hostname { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string DatabaseSchema { get; set; } = "";
    public SupportedReader? DatabaseType { get; set; }
    public int BatchSize { get; set; } = 100;
    public string IntervalMs { get; set; } = "5000";
    public int ConnectionTimeoutSeconds { get; set; } = 15;
    public int CommandTimeoutSeconds { get; set; } = 30;
    public List<GundiConnection>? gundiConnections { get; set; }
}

public class GundiConnection
{
    public string ConnectionName { get; set; } = "";
    public string Destination { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public bool SendEverything { get; set; } = true;
    public List<GroupAlias> GroupAliases { get; set; } = new();
}

/// <summary>A radio group of the source database: its GUID and the name shown for it.</summary>
public class GroupAlias
{
    public string guid { get; set; } = "";
    public string alias { get; set; } = "";
}

public record TestResult(bool Success, string Message);

public enum ReaderType
{
    PostgreSQL = 0,
}

public class SupportedReader
{
    public string Name { get; set; } = "";
    public ReaderType Type { get; set; }
}
