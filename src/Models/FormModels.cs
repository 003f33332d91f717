using System.ComponentModel.DataAnnotations;

namespace service;

/// <summary>
/// The database and pump-tuning fields as the Config page and the setup wizard edit them.
/// </summary>
public class DbFormModel
{
    /// <summary>
    /// The -1 default sits below this range, so the form fails validation until a real reader is
    /// chosen from the list.
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "Pick a reader type.")]
    public int ReaderTypeValue { get; set; } = -1;

    [Required(ErrorMessage = "Hostname is required.")]
    public string Hostname { get; set; } = "";

    [Required(ErrorMessage = "Database name is required.")]
    public string DatabaseName { get; set; } = "";

    [Required(ErrorMessage = "Username is required.")]
    public string Username { get; set; } = "";

    /// <summary>Blank keeps the saved password.</summary>
    public string NewPassword { get; set; } = "";
    public string DatabaseSchema { get; set; } = "";
    public int BatchSize { get; set; } = 100;
    /// <summary>
    /// Kept as text so the box accepts any input. ToRouteConfig parses it and saves the parsed
    /// number back as text. Example: "0200" is saved as "200".
    /// </summary>
    public string IntervalMs { get; set; } = "5000";
    public int ConnectionTimeoutSeconds { get; set; } = 15;
    public int CommandTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// The stored password is never copied in, so the page cannot echo it back.
    /// </summary>
    public static DbFormModel From(RouteConfiguration cfg) => new()
    {
        ReaderTypeValue = cfg.DatabaseType == null ? -1 : (int)cfg.DatabaseType.Type,
        Hostname = cfg.Hostname,
        DatabaseName = cfg.DatabaseName,
        Username = cfg.Username,
        NewPassword = "",
        DatabaseSchema = cfg.DatabaseSchema,
        BatchSize = cfg.BatchSize,
        IntervalMs = cfg.IntervalMs,
        ConnectionTimeoutSeconds = cfg.ConnectionTimeoutSeconds,
        CommandTimeoutSeconds = cfg.CommandTimeoutSeconds,
    };

    /// <summary>
    /// Builds the settings from the form; a blank NewPassword keeps <paramref name="savedPassword"/>.
    /// Throws InvalidOperationException with a readable message when a number is out of range.
    /// </summary>
    public RouteConfiguration ToRouteConfig(string? savedPassword)
    {
        if (BatchSize < 1)
            throw new InvalidOperationException("Batch size must be at least 1.");
        // int.TryParse rejects blank, fractional and overflowing text as well as values below 1.
        if (!int.TryParse(IntervalMs, out var interval) || interval < 1)
            throw new InvalidOperationException("Interval (ms) must be a whole number of at least 1.");
        if (ConnectionTimeoutSeconds < 1)
            throw new InvalidOperationException("Connection timeout must be at least 1 second.");
        if (CommandTimeoutSeconds < 1)
            throw new InvalidOperationException("Command timeout must be at least 1 second.");

        // A ReaderTypeValue that matches no supported reader leaves DatabaseType null, which is
        // the not-set-up state. A NewPassword of only spaces is not blank here and replaces the
        // saved password.
        return new RouteConfiguration
        {
            DatabaseType = RadioDataPumpService.supportedReaders.FirstOrDefault(r => (int)r.Type == ReaderTypeValue),
            Hostname = Hostname,
            DatabaseName = DatabaseName,
            Username = Username,
            Password = string.IsNullOrEmpty(NewPassword) ? savedPassword ?? "" : NewPassword,
            DatabaseSchema = DatabaseSchema,
            BatchSize = BatchSize,
            IntervalMs = interval.ToString(),
            ConnectionTimeoutSeconds = ConnectionTimeoutSeconds,
            CommandTimeoutSeconds = CommandTimeoutSeconds,
        };
    }
}

/// <summary>One destination card. The stored API key is never shown; a blank NewApiKey keeps it.</summary>
public class DestinationFormModel
{
    public string? ConnectionName { get; set; }
    public string? Destination { get; set; }
    public string? NewApiKey { get; set; }
    public string? ExistingApiKey { get; set; }
    public bool ApiKeySet { get; set; }
    public bool SendEverything { get; set; } = true;
    public List<GroupAliasFormModel> GroupAliases { get; set; } = new();
    public bool Testing { get; set; }
    public TestResult? LastTestResult { get; set; }

    /// <summary>
    /// The stored key is carried in ExistingApiKey so ToConnection can write it back when no new
    /// key is typed.
    /// </summary>
    public static DestinationFormModel From(GundiConnection conn) => new()
    {
        ConnectionName = conn.ConnectionName,
        Destination = conn.Destination,
        ExistingApiKey = conn.ApiKey,
        ApiKeySet = !string.IsNullOrEmpty(conn.ApiKey),
        SendEverything = conn.SendEverything,
        GroupAliases = conn.GroupAliases
            .Select(a => new GroupAliasFormModel { Guid = a.guid, Alias = a.alias })
            .ToList(),
    };

    /// <summary>
    /// Null name, URL, GUID and alias fields are written as empty strings. A blank NewApiKey keeps
    /// ExistingApiKey, or "" when none is held.
    /// </summary>
    public GundiConnection ToConnection() => new()
    {
        ConnectionName = ConnectionName ?? "",
        Destination = Destination ?? "",
        ApiKey = string.IsNullOrEmpty(NewApiKey) ? ExistingApiKey ?? "" : NewApiKey,
        SendEverything = SendEverything,
        GroupAliases = GroupAliases
            .Select(a => new GroupAlias { guid = a.Guid ?? "", alias = a.Alias ?? "" })
            .ToList(),
    };

    /// <summary>After a save: the typed key becomes the stored one and the old test result goes.</summary>
    public void AcceptApiKey()
    {
        if (!string.IsNullOrEmpty(NewApiKey))
        {
            ExistingApiKey = NewApiKey;
            ApiKeySet = true;
            NewApiKey = "";
        }
        // The test result is dropped even when no new key was typed.
        LastTestResult = null;
    }
}

/// <summary>
/// The fields are nullable for binding. ToConnection turns null into "".
/// </summary>
public class GroupAliasFormModel
{
    public string? Guid { get; set; }
    public string? Alias { get; set; }
}
