using Microsoft.AspNetCore.Components;
using service.Pages;

namespace service.Tests;

public class ConfigPageTests : PageTest
{
    IRenderedComponent<Config> RenderConfig() => Render<Config>();

    [Fact]
    public async Task Save_writes_the_file_keeps_a_blank_password_stores_a_typed_key_and_reloads()
    {
        // The stored config has a password and no destinations, so the page's blank password box
        // must keep "stored-secret" and the added destination is the only one.
        var saved = StandIns.Config("public");
        saved.Password = "stored-secret";
        saved.gundiConnections = [];
        ConfigSvc.SaveRouteConfig(saved);
        var cut = RenderConfig();

        // Only the hostname is typed; the password box stays blank.
        Field(cut, "Hostname").Change("db.local");
        AddDestination(cut, "Main", "https://gundi.local", "typed-key");
        cut.Find("form").Submit();

        Assert.Contains("Saved. Pump reloading", cut.Markup);
        var written = ConfigSvc.LoadRouteConfig();
        Assert.Equal("db.local", written.Hostname);
        Assert.Equal("stored-secret", written.Password);
        Assert.Equal("typed-key", Assert.Single(written.gundiConnections!).ApiKey);
        // With a zero wait this passes only if the save already requested a reload.
        Assert.True(await Controller.WaitForReloadAsync(TimeSpan.Zero, default));
    }

    [Fact]
    public void A_destination_without_a_name_shows_its_error_and_writes_nothing()
    {
        var cut = RenderConfig();
        FillDatabase(cut, "pw");
        AddDestination(cut, "", "https://gundi.local", "key");
        cut.Find("form").Submit();

        Assert.Contains("Destination #1: name is required.", cut.Markup);
        // Validation runs before anything is written, and each test's data folder starts without a
        // config file.
        Assert.False(File.Exists(ConfigSvc.ConfigFilePath));
    }

    [Fact]
    public void Out_of_range_tuning_shows_the_reason_and_writes_nothing()
    {
        var cut = RenderConfig();
        FillDatabase(cut, "pw");
        Field(cut, "Interval").Change("soon");
        cut.Find("form").Submit();

        Assert.Contains("Interval (ms) must be a whole number", cut.Markup);
        Assert.False(File.Exists(ConfigSvc.ConfigFilePath));
    }

    [Fact]
    public void A_bad_field_or_an_unreadable_config_file_is_shown_by_the_picker_and_by_save()
    {
        var cut = RenderConfig();
        FillDatabase(cut, "pw");
        Field(cut, "Interval").Change("soon");
        AddDestination(cut, "Main", "https://gundi.local", "key");
        Click(cut, "Pick from database…");
        // The destination picker does not query the database while a field is invalid; it shows
        // the same validation message in the card.
        Assert.Contains("Interval (ms) must be a whole number", cut.Find(".destination-card").TextContent);

        Field(cut, "Interval").Change("5000");
        // The field is now valid, so the next save and pick fail only because the existing file
        // cannot be parsed as JSON.
        File.WriteAllText(ConfigSvc.ConfigFilePath, "{ not json");
        Click(cut, "Close");
        cut.Find("form").Submit();
        Assert.Contains("is an invalid start", cut.Find(".error-msg").TextContent);
        Click(cut, "Pick from database…");
        Assert.Contains("JsonException", cut.Find(".destination-card").TextContent);
        // A failed save leaves the unreadable file as it was.
        Assert.Equal("{ not json", File.ReadAllText(ConfigSvc.ConfigFilePath));
    }

    [Fact]
    public void Test_connection_reaches_the_stand_in_database_and_reports_a_wrong_password()
    {
        var cut = RenderConfig();
        FillDatabase(cut, StandIns.DbPassword);
        Click(cut, "Test connection");
        cut.WaitForAssertion(() => Assert.Contains("✓ Connected: 3 groups", cut.Find(".saved-msg").TextContent), TimeSpan.FromSeconds(10));

        Field(cut, "Password").Change("wrong-password");
        Click(cut, "Test connection");
        cut.WaitForAssertion(() => Assert.Contains("password authentication failed", cut.Find(".error-msg").TextContent), TimeSpan.FromSeconds(10));
        Assert.StartsWith("✗", cut.Find(".error-msg").TextContent);
    }

    [Fact]
    public void Test_api_key_is_accepted_or_rejected_by_the_gundi_stand_in()
    {
        var cut = RenderConfig();
        AddDestination(cut, "Main", StandIns.GundiUrl, StandIns.GundiKeys[0]);
        Click(cut, "Test API key");
        cut.WaitForAssertion(() => Assert.Contains("✓ API key accepted.", cut.Find(".destination-card").TextContent), TimeSpan.FromSeconds(10));

        Field(cut, "API key").Change("unknown-key");
        Click(cut, "Test API key");
        cut.WaitForAssertion(() => Assert.Contains("✗ API key rejected (401", cut.Find(".destination-card").TextContent), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void A_saved_key_is_kept_when_the_key_box_is_left_blank()
    {
        var saved = StandIns.Config("public", new GundiConnection { ConnectionName = "Main", Destination = "https://gundi.local", ApiKey = "old-key" });
        ConfigSvc.SaveRouteConfig(saved);
        var cut = RenderConfig();

        // A stored key shows as "(unchanged)", and submitting with the key box blank keeps it.
        Assert.Contains("(unchanged)", cut.Markup);
        cut.Find("form").Submit();

        Assert.Equal("old-key", ConfigSvc.LoadRouteConfig().gundiConnections![0].ApiKey);
    }
}
