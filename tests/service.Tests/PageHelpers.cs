/*
 * PageTest gives each test class instance its own ConfigService folder, PumpController and
 * PumpStatus, registered as singletons so the pages and the test share them. Field finds inputs by
 * label text, and the fill helpers drive the setup form through it.
 */
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace service.Tests;

/// <summary>A bunit context with the services Program registers, on a data folder of its own.</summary>
public abstract class PageTest : BunitContext
{
    protected readonly ConfigService ConfigSvc = new(StandIns.TempFolder());
    protected readonly PumpController Controller = new();
    protected readonly PumpStatus Pump = new();

    protected PageTest()
    {
        Services.AddSingleton(ConfigSvc);
        Services.AddSingleton(Controller);
        Services.AddSingleton(Pump);
    }

    /// <summary>The input or select of the index-th field whose label starts with <paramref name="label"/>.</summary>
    protected static IElement Field<T>(IRenderedComponent<T> cut, string label, int index = 0) where T : IComponent =>
        cut.FindAll(".field")
            .Where(f => f.QuerySelector("label")?.TextContent.Trim().StartsWith(label) == true)
            .ElementAt(index)
            .QuerySelector("select, input")!;

    /// <summary>
    /// Reader type option "0" is expected to be PostgreSQL, which the wizard test asserts after
    /// Finish.
    /// </summary>
    protected static void FillDatabase<T>(IRenderedComponent<T> cut, string password) where T : IComponent
    {
        Field(cut, "Reader type").Change("0");
        Field(cut, "Hostname").Change(StandIns.DbHost);
        Field(cut, "Database name").Change(StandIns.DbName);
        Field(cut, "Username").Change(StandIns.DbUser);
        Field(cut, "Password").Change(password);
    }

    /// <summary>
    /// A new card is added last, so its fields are the (count - 1)-th match of each label. For
    /// example, with two cards the new card's Name field is match index 1.
    /// </summary>
    protected static void AddDestination<T>(IRenderedComponent<T> cut, string name, string url, string key) where T : IComponent
    {
        cut.FindAll("button").Single(b => b.TextContent.Contains("+ Add destination")).Click();
        var index = cut.FindAll(".destination-card").Count - 1;
        Field(cut, "Name", index).Change(name);
        Field(cut, "URL", index).Change(url);
        Field(cut, "API key", index).Change(key);
    }

    /// <summary>
    /// Matches the exact trimmed text and takes the first button, unlike AddDestination, which
    /// demands a single button containing its text.
    /// </summary>
    protected static void Click<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text).Click();
}
