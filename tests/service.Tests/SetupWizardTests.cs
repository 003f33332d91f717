/*
 * Drives the Setup wizard from Welcome through the database and destination steps to Finish. The
 * tests cover the written file, the reload request and the navigation, a saved value that fails
 * validation, the required fields, and the group picker that reads the database.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using service.Pages;

namespace service.Tests;

public class SetupWizardTests : PageTest
{
    IRenderedComponent<Setup> RenderSetup()
    {
        // Starting at /setup makes the move back to the base URI after Finish observable.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/setup");
        return Render<Setup>();
    }

    [Fact]
    public async Task Welcome_to_finish_writes_the_file_reloads_and_goes_to_the_status_page()
    {
        var cut = RenderSetup();
        Click(cut, "Get started");
        FillDatabase(cut, "secret");
        // Submitting the database form moves the wizard to the destinations step.
        cut.Find("form").Submit();
        AddDestination(cut, "Main", "https://gundi.local", "typed-key");
        Click(cut, "Next");
        Assert.Contains("Ready to save:", cut.Markup);
        Click(cut, "Finish");

        var nav = Services.GetRequiredService<NavigationManager>();
        // Finish runs asynchronously, so the redirect is awaited for up to five seconds.
        cut.WaitForAssertion(() => Assert.Equal(nav.BaseUri, nav.Uri), TimeSpan.FromSeconds(5));
        var written = ConfigSvc.LoadRouteConfig();
        Assert.Equal(ReaderType.PostgreSQL, written.DatabaseType!.Type);
        Assert.Equal("secret", written.Password);
        Assert.Equal("typed-key", Assert.Single(written.gundiConnections!).ApiKey);
        // With no wait allowed, this only passes if Finish already requested a reload.
        Assert.True(await Controller.WaitForReloadAsync(TimeSpan.Zero, default));
    }

    [Fact]
    public void Finish_with_saved_tuning_out_of_range_returns_to_the_database_step_with_the_reason()
    {
        var saved = StandIns.Config("public");
        // The wizard starts from the saved file, so a batch size of 0 is carried through untouched
        // steps to Finish.
        saved.BatchSize = 0;
        ConfigSvc.SaveRouteConfig(saved);
        var cut = RenderSetup();
        Click(cut, "Get started");
        cut.Find("form").Submit();
        Click(cut, "Next");
        Click(cut, "Finish");

        cut.WaitForAssertion(() => Assert.Contains("Source database", cut.Markup));
        Assert.Contains("Batch size must be at least 1.", cut.Find(".error-msg").TextContent);
        // The file still holds the invalid value, so Finish wrote nothing.
        Assert.Equal(0, ConfigSvc.LoadRouteConfig().BatchSize);
    }

    [Fact]
    public void The_database_step_needs_a_reader_type_and_the_required_fields()
    {
        var cut = RenderSetup();
        Click(cut, "Get started");
        cut.Find("form").Submit();

        Assert.Contains("Source database", cut.Markup);
        Assert.Contains("Pick a reader type.", cut.Markup);
        Assert.Contains("Hostname is required.", cut.Markup);
    }

    [Fact]
    public void The_alias_picker_lists_the_stand_in_groups_and_ticking_one_adds_it_to_the_card()
    {
        var cut = RenderSetup();
        Click(cut, "Get started");
        FillDatabase(cut, StandIns.DbPassword);
        cut.Find("form").Submit();
        AddDestination(cut, "Main", StandIns.GundiUrl, StandIns.GundiKeys[0]);
        Click(cut, "Pick from database…");

        // The picker reads the groups from the database; three are expected, and the wait allows
        // up to ten seconds.
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll(".picker-list li").Count), TimeSpan.FromSeconds(10));
        var north = cut.FindAll(".picker-list li").Single(li => li.TextContent.Contains("Rangers North"));
        north.QuerySelector("input")!.Change(true);

        Assert.Contains("Group aliases (1)", cut.Markup);
        // Ticking a group adds its guid as a new alias row on the card.
        Assert.Equal(StandIns.RangersNorth, cut.Find(".alias-row input").GetAttribute("value"));
    }
}
