/*
 * Renders the Status page against the shared PumpStatus and ConfigService. The tests check the
 * setup banner while nothing is saved, the running badge with last-batch and total figures,
 * pausing and resuming, and an error that stays until dismissed.
 */
using service.Pages;

namespace service.Tests;

public class StatusPageTests : PageTest
{
    [Fact]
    public void Shows_the_setup_banner_while_nothing_is_configured()
    {
        var cut = Render<Status>();

        Assert.Contains("Set up the service", cut.Markup);
        Assert.Contains("badge-stopped", cut.Markup);
        Assert.Contains("No batches sent yet.", cut.Markup);
    }

    [Fact]
    public void Shows_the_pump_state_last_batch_and_totals_and_pauses()
    {
        // A saved config with one destination is enough to hide the setup banner.
        ConfigSvc.SaveRouteConfig(StandIns.Config("public", new GundiConnection { ConnectionName = "Main" }));
        Pump.SetRunning(true);
        // Two batches of 3 and 4 give a last batch of 4 records at cursor 46, and totals of 2
        // batches and 7 records.
        Pump.ReportBatch(3, "42");
        Pump.ReportBatch(4, "46");
        var cut = Render<Status>();

        Assert.DoesNotContain("Set up the service", cut.Markup);
        Assert.Equal("Running", cut.Find(".badge").TextContent);
        // The same labels appear in both cards, so each key joins the label with its card heading,
        // such as "Records" + "Last batch".
        var stats = cut.FindAll(".stat").ToDictionary(s => s.QuerySelector(".stat-label")!.TextContent + (s.ParentElement!.QuerySelector("h2")!.TextContent),
            s => s.QuerySelector(".stat-value")!.TextContent);
        Assert.Equal("4", stats["RecordsLast batch"]);
        Assert.Equal("46", stats["CursorLast batch"]);
        Assert.Equal("2", stats["BatchesTotals since start"]);
        Assert.Equal("7", stats["RecordsTotals since start"]);

        // Pause and Resume toggle the shared PumpStatus, and the badge follows it.
        Click(cut, "Pause");
        Assert.True(Pump.IsPaused);
        Assert.Equal("Paused", cut.Find(".badge").TextContent);
        Click(cut, "Resume");
        Assert.False(Pump.IsPaused);
    }

    [Fact]
    public void The_last_error_shows_until_dismissed()
    {
        Pump.ReportError("Destination 'Main': 401");
        var cut = Render<Status>();

        Assert.Contains("Destination 'Main': 401", cut.Find(".error-body").TextContent);
        // Dismissing clears LastError on the shared status, not just the rendered box.
        cut.Find("button.dismiss").Click();
        Assert.Null(Pump.LastError);
        Assert.Empty(cut.FindAll(".error-body"));
    }
}
