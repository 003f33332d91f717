/*
 * Renders the LogViewer page over a log file in a fresh temp folder, with NLog pointed at it in
 * the constructor and LogService registered as a singleton. The tests cover the shown lines, the
 * level filter, the line-count selector and the page for a file that is not there.
 */
using Microsoft.Extensions.DependencyInjection;
using service.Pages;

namespace service.Tests;

public class LogViewerTests : BunitContext
{
    /// <summary>
    /// The logs subfolder is not created here; only WriteLog creates it, so a test that writes
    /// nothing finds no file.
    /// </summary>
    readonly string _logFile = Path.Combine(StandIns.TempFolder(), "logs", "service.log");

    public LogViewerTests()
    {
        StandIns.LogTo(_logFile);
        Services.AddSingleton<LogService.LogService>();
    }

    void WriteLog(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
        File.WriteAllLines(_logFile, lines);
    }

    string[] Shown(IRenderedComponent<LogViewer> cut) => cut.FindAll(".log-line").Select(l => l.TextContent).ToArray();

    [Fact]
    public void Shows_the_lines_and_the_level_filter_keeps_warn_and_error()
    {
        WriteLog(
            "2026-12-01 06:00:00.0000 Info service.Program Service starting",
            "2026-12-01 06:00:01.0000 Warn service.Pump Slow answer",
            "2026-12-01 06:00:02.0000 Error service.Pump Round failed System.Exception: boom",
            "   at service.Pump.Run()",
            "2026-12-01 06:00:03.0000 Debug service.Pump Detail");
        var cut = Render<LogViewer>();

        // Five lines, because the indented stack-trace line is shown as a line of its own.
        Assert.Equal(5, Shown(cut).Length);
        Assert.Contains(_logFile, cut.Find("code").TextContent);
        Assert.Contains("warn", cut.FindAll(".log-line")[1].ClassName);

        // The first select is the level filter. At Warn, the Info and Debug lines drop out while
        // the stack-trace line stays with its Error entry, which leaves 3.
        cut.FindAll("select")[0].Change("Warn");
        Assert.Equal(["Slow answer", "Round failed", "at service.Pump.Run()"],
            Shown(cut).Select(l => l.Contains("Slow") ? "Slow answer" : l.Contains("Round") ? "Round failed" : l.Trim()));
        Assert.Contains("Showing 3 lines at Warn or higher.", cut.Markup);
    }

    [Fact]
    public void The_line_count_keeps_the_newest_lines()
    {
        WriteLog(Enumerable.Range(1, 600).Select(i => $"2026-12-01 06:00:00.0000 Info service.Pump Line {i}").ToArray());
        var cut = Render<LogViewer>();
        Assert.Equal(500, Shown(cut).Length);

        cut.FindAll("select")[1].Change("200");

        var shown = Shown(cut);
        Assert.Equal(200, shown.Length);
        Assert.EndsWith("Line 401", shown[0]);
        Assert.EndsWith("Line 600", shown[^1]);
    }

    [Fact]
    public void Without_a_file_the_page_says_it_does_not_exist_yet()
    {
        var cut = Render<LogViewer>();

        Assert.Contains("Log file does not exist yet.", cut.Markup);
        Assert.Contains("file not found", cut.Markup);
    }
}
