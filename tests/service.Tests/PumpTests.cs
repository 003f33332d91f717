/*
 * Runs RadioDataPumpService as the host would, with a ConfigService folder, PumpStatus and
 * PumpController shared with the test, against a freshly loaded schema. The receiving side keeps
 * everything from earlier tests, so each test counts what a key had before it starts and compares
 * only the new observations.
 */
namespace service.Tests;

/// <summary>The pump as Program hosts it, with the real reader and writer, against the stand-ins.</summary>
public class PumpTests : IAsyncLifetime
{
    readonly string _schema = StandIns.NewSchema();
    readonly ConfigService _config = new(StandIns.TempFolder());
    readonly PumpStatus _status = new();
    readonly PumpController _controller = new();
    RadioDataPumpService? _pump;

    public Task InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// Stops the pump only if Start ran, so a test that fails before starting still disposes
    /// cleanly.
    /// </summary>
    public async Task DisposeAsync() { if (_pump != null) await _pump.StopAsync(default); }

    Task Start()
    {
        _pump = new RadioDataPumpService(_config, _status, _controller);
        return _pump.StartAsync(default);
    }

    /// <summary>
    /// The key doubles as the connection name, which is why a rejected key shows up by name in the
    /// error. Each given group guid gets the alias "North".
    /// </summary>
    static GundiConnection Destination(string key, bool sendEverything = true, params string[] guids) => new()
    {
        ConnectionName = key, Destination = StandIns.GundiUrl, ApiKey = key, SendEverything = sendEverything,
        GroupAliases = guids.Select(g => new GroupAlias { guid = g, alias = "North" }).ToList(),
    };

    /// <summary>
    /// Adds one radio in the RangersNorth group at lat -1.5, lon 36.5, as the sixth row after the
    /// five the schema starts with.
    /// </summary>
    void Insert(string radioId) => StandIns.Sql(_schema,
        "INSERT INTO radio_locations (radio_id, radio_name, group_guid, latitude, longitude) " +
        $"VALUES ('{radioId}', 'Test radio', '{StandIns.RangersNorth}', -1.5, 36.5)");

    [Fact]
    public async Task Idle_until_saved_then_rows_reach_gundi_and_the_status_shows_the_batch()
    {
        var key = StandIns.GundiKeys[0];
        var before = (await StandIns.Received(key)).Count;
        await Start();
        // No settings are saved yet, so after this pause the pump must still report not running.
        await Task.Delay(300);
        Assert.False(_status.IsRunning);

        _config.SaveRouteConfig(StandIns.Config(_schema, Destination(key)));
        // The pump only picks up the new settings after this reload request.
        _controller.RequestReload();
        await StandIns.Until(() => _status.TotalRecords == 5);
        Assert.True(_status.IsRunning);
        Insert("T-6");
        await StandIns.Until(() => _status.TotalRecords == 6);

        // Two batches: the first five rows, then the single inserted row, giving a cursor of 6
        // both in the status and on disk.
        Assert.Equal(2, _status.TotalBatches);
        Assert.Equal(1, _status.LastBatchCount);
        Assert.Equal("6", _status.LastCursor);
        Assert.NotNull(_status.LastBatchAt);
        Assert.Equal(6, _config.LoadCursor());
        var sent = (await StandIns.Received(key)).Skip(before).ToList();
        Assert.Equal(6, sent.Count);
        var last = sent[^1];
        Assert.Equal("T-6", last.GetProperty("source").GetString());
        Assert.Equal("Test radio", last.GetProperty("source_name").GetString());
        Assert.Equal(-1.5, last.GetProperty("location").GetProperty("lat").GetDouble());
        Assert.Equal(36.5, last.GetProperty("location").GetProperty("lon").GetDouble());
    }

    [Fact]
    public async Task A_destination_with_aliases_gets_only_those_groups_and_send_everything_gets_all()
    {
        string filtered = StandIns.GundiKeys[1], everything = StandIns.GundiKeys[2];
        var beforeFiltered = (await StandIns.Received(filtered)).Count;
        var beforeEverything = (await StandIns.Received(everything)).Count;
        _config.SaveRouteConfig(StandIns.Config(_schema,
            Destination(filtered, sendEverything: false, StandIns.RangersNorth), Destination(everything)));

        await Start();
        await StandIns.Until(() => _status.TotalRecords == 5);

        var got = (await StandIns.Received(filtered)).Skip(beforeFiltered).ToList();
        // Only the two RangersNorth rows reach the filtered key, each tagged with the alias
        // "North", while the send-everything key gets all five.
        Assert.Equal(["R-101", "R-102"], got.Select(o => o.GetProperty("source").GetString()));
        Assert.All(got, o => Assert.Equal("North", o.GetProperty("additional").GetProperty("group_alias").GetString()));
        Assert.Equal(5, (await StandIns.Received(everything)).Count - beforeEverything);
    }

    [Fact]
    public async Task Paused_nothing_is_sent_until_resumed()
    {
        var key = StandIns.GundiKeys[0];
        var before = (await StandIns.Received(key)).Count;
        _config.SaveRouteConfig(StandIns.Config(_schema, Destination(key)));
        // The pause is set before Start, so the pump must send nothing from its first round on.
        _status.TogglePause();

        await Start();
        await Task.Delay(500);
        Assert.Equal(before, (await StandIns.Received(key)).Count);
        Assert.Equal(0, _status.TotalRecords);

        _status.TogglePause();
        await StandIns.Until(() => _status.TotalRecords == 5);
    }

    [Fact]
    public async Task A_rejected_key_shows_as_the_last_error_and_the_cursor_stays()
    {
        _config.SaveRouteConfig(StandIns.Config(_schema, Destination("not-a-key")));

        await Start();
        await StandIns.Until(() => _status.LastError != null);

        // A 401 from the destination shows as the last error, naming the connection. The persisted
        // cursor stays at 0 and no records are counted.
        Assert.Contains("401", _status.LastError);
        Assert.Contains("'not-a-key'", _status.LastError);
        Assert.Equal(0, _config.LoadCursor());
        Assert.Equal(0, _status.TotalRecords);
    }
}
