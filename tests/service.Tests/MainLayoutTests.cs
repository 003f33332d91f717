/*
 * Renders MainLayout with an UpdateService that reads a release list from a temp folder. Without a
 * locator the copy counts as not installed and gets no update buttons. With Velopack's
 * TestVelopackLocator it counts as an installed 1.0.0, and the check button's async result is
 * awaited for each case: a newer version, nothing newer, or an unreadable list.
 */
using Microsoft.Extensions.DependencyInjection;
using service.Shared;
using Velopack.Locators;

namespace service.Tests;

public class MainLayoutTests : BunitContext
{
    /// <summary>The header of a copy that Velopack's test locator makes an installed 1.0.0, on the given feed.</summary>
    IRenderedComponent<MainLayout> RenderInstalled(string feed)
    {
        var locator = new TestVelopackLocator("GundiRadioService", "1.0.0", StandIns.TempFolder(), null);
        Services.AddSingleton(new UpdateService(feed, null, locator));
        return Render<MainLayout>();
    }

    /// <summary>
    /// Writes one Full asset per version into releases.linux.json. Only the version list matters to
    /// these checks, and no package file is written beside it.
    /// </summary>
    static string Feed(params string[] versions)
    {
        var feed = StandIns.TempFolder();
        var assets = versions.Select(v =>
            $$"""{"PackageId":"GundiRadioService","Version":"{{v}}","Type":"Full","FileName":"GundiRadioService-{{v}}-full.nupkg","SHA1":"0","SHA256":"0","Size":1}""");
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), $$"""{"Assets":[{{string.Join(",", assets)}}]}""");
        return feed;
    }

    [Fact]
    public void Shows_the_version_and_no_update_controls_when_not_installed()
    {
        // The feed offers 1.0.1, yet no button appears, because this service has no installed
        // locator.
        Services.AddSingleton(new UpdateService(Feed("1.0.1"), null));
        var cut = Render<MainLayout>();

        Assert.Equal("1.0.0", cut.Find(".header-version").TextContent);
        Assert.Empty(cut.FindAll("button"));
    }

    [Fact]
    public void Check_for_updates_offers_a_newer_version_on_the_feed()
    {
        var cut = RenderInstalled(Feed("1.0.0", "1.0.1"));
        Assert.Equal("1.0.0", cut.Find(".header-version").TextContent);

        // Before any check, the check button is the only button in the header.
        cut.Find("button").Click();

        // WaitForAssertion is needed because the feed is read asynchronously after the click.
        cut.WaitForAssertion(() => Assert.Equal("Update to 1.0.1", cut.Find(".header-btn-primary").TextContent));
    }

    [Fact]
    public void Check_for_updates_says_up_to_date_when_the_feed_has_nothing_newer()
    {
        var cut = RenderInstalled(Feed("1.0.0"));

        cut.Find("button").Click();

        cut.WaitForAssertion(() => Assert.Contains("✓ Up to date", cut.Find(".header-status").TextContent));
        Assert.Empty(cut.FindAll(".header-btn-primary"));
    }

    [Fact]
    public void Check_for_updates_shows_the_error_when_the_feed_cannot_be_read()
    {
        var feed = StandIns.TempFolder();
        // The text is not JSON, so reading the feed fails.
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), "not a release list");
        var cut = RenderInstalled(feed);

        cut.Find("button").Click();

        cut.WaitForAssertion(() => Assert.Contains("✗", cut.Find(".header-msg-err").TextContent));
        // The short ✗ mark carries the error detail in its title attribute.
        Assert.False(string.IsNullOrWhiteSpace(cut.Find(".header-msg-err").GetAttribute("title")));
    }
}
