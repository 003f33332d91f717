/*
 * Renders a log page that shows the tail of the log file read through the injected service, with
 * controls for minimum level, line count, manual refresh and a two-second auto-refresh. The render
 * tree is built by hand, and each control's change handler updates a field and calls Refresh,
 * which replaces the shown lines with a new read. Auto-refresh runs a thread-pool timer whose
 * ticks marshal Refresh and a re-render onto the renderer through InvokeAsync. A flag updated with
 * Interlocked drops a tick while the previous one is still being dispatched. Dispose stops the
 * timer when the component leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using LogService;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace service.Pages
{
    /// <summary>
    /// The page is reachable at /logs and disposes its auto-refresh timer through IDisposable.
    /// </summary>
    [Route("/logs")]
    public class LogViewer : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplies the file path, the file's existence and ReadTail; the render and Refresh both
        /// read it, so it must be registered in the service container.
        /// </summary>
        [Inject]
        private LogService.LogService LogSvc { get; set; }

        /// <summary>
        /// Replaced as a whole by each Refresh, never edited in place; an empty list selects the
        /// placeholder message instead of the log block.
        /// </summary>
        private List<string> _lines = new();
        private bool _loading;
        private string _minLevel = "";   // "" = all
        /// <summary>
        /// Starts at 500 so the initial value matches one of the offered options; CreateBinder
        /// parses the chosen option's text back into this int.
        /// </summary>
        private int _lineCount = 500;
        private bool _autoRefresh;
        /// <summary>
        /// Null while auto-refresh is off, and also after it is switched off, so Dispose and the
        /// off branch can both dispose it with a null check.
        /// </summary>
        private Timer _autoRefreshTimer;
        private int _autoRefreshInFlight; // 0 or 1, guards overlap

        private const string PageStyles =
            "<style>\n" +
            "    .logs-header { display: flex; align-items: center; justify-content: space-between; flex-wrap: wrap; gap: 1rem; margin-bottom: 0.5rem; }\n" +
            "    .logs-header h2 { margin: 0; }\n" +
            "    .logs-controls { display: flex; gap: 0.75rem; align-items: center; flex-wrap: wrap; }\n" +
            "    .logs-controls label { display: flex; align-items: center; gap: 0.4rem; font-size: 0.9rem; color: #555; }\n" +
            "    .logs-controls select { padding: 0.3rem 0.5rem; border: 1px solid #d2d2d7; border-radius: 4px; font-size: 0.9rem; }\n" +
            "    .auto-refresh-toggle { display: flex; align-items: center; gap: 0.4rem; cursor: pointer; user-select: none; }\n" +
            "    .auto-refresh-toggle input[type=checkbox] { cursor: pointer; }\n" +
            "    .log-pre { background: #1d1d1f; color: #e5e5e7; padding: 1rem; border-radius: 6px; overflow-x: auto; max-height: 70vh; font-family: ui-monospace, Consolas, monospace; font-size: 0.85rem; line-height: 1.5; margin: 0; }\n" +
            "    .log-line { display: block; white-space: pre-wrap; word-break: break-word; }\n" +
            "    .log-line.warn  { color: #fbbf24; }\n" +
            "    .log-line.error { color: #f87171; }\n" +
            "    .log-line.fatal { color: #fca5a5; font-weight: bold; }\n" +
            "    .log-line.debug { color: #9ca3af; }\n" +
            "    .log-line.trace { color: #6b7280; }\n" +
            "    code { background: #f5f5f7; padding: 0 0.3rem; border-radius: 3px; font-size: 0.9em; }\n" +
            "</style>";

        /// <summary>
        /// The sequence numbers are fixed per source position and not per item, so the per-line
        /// spans inside the loop reuse 64 to 66 and the diff still pairs them by order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The title fragment uses sequence 2 inside its own builder, which is separate from
            // the outer sequence and does not clash with it.
            RenderFragment titleContent = title => title.AddContent(2, "Logs - Gundi Radio Service");
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", titleContent);
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "logs-header");
            builder.AddMarkupContent(7, "<h2>Logs</h2>\n        ");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "logs-controls");

            // Level filter
            builder.OpenElement(10, "label");
            builder.AddMarkupContent(11, "\n                Level\n                ");
            builder.OpenElement(12, "select");
            // The select shows the current filter, and the binder below writes the chosen option
            // back; the empty value of the All option leaves the filter empty, which Refresh maps
            // to no level.
            builder.AddAttribute(13, "value", BindConverter.FormatValue(_minLevel));
            builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                _minLevel = value;
                // The refresh runs synchronously inside the change event, and Blazor re-renders
                // after the event handler returns, so no explicit StateHasChanged is needed here.
                Refresh();
            }, _minLevel));
            // Tells the renderer that the browser itself changes the value attribute, so the diff
            // does not overwrite what the user just picked.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value");
            builder.AddContent(17, "All");
            builder.CloseElement();
            builder.OpenElement(18, "option");
            builder.AddAttribute(19, "value", "Info");
            builder.AddContent(20, "Info+");
            builder.CloseElement();
            builder.OpenElement(21, "option");
            builder.AddAttribute(22, "value", "Warn");
            builder.AddContent(23, "Warn+");
            builder.CloseElement();
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", "Error");
            builder.AddContent(26, "Error only");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Line count
            builder.OpenElement(27, "label");
            builder.AddMarkupContent(28, "\n                Lines\n                ");
            builder.OpenElement(29, "select");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(_lineCount));
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                _lineCount = value;
                Refresh();
            }, _lineCount));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", "200");
            builder.AddContent(34, "200");
            builder.CloseElement();
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", "500");
            builder.AddContent(37, "500");
            builder.CloseElement();
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", "1000");
            builder.AddContent(40, "1000");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Manual refresh
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            // Bound to the loading flag, which Refresh sets while it reads.
            builder.AddAttribute(44, "disabled", _loading);
            builder.AddContent(45, _loading ? "Loading..." : "Refresh");
            builder.CloseElement();

            // Auto-refresh toggle
            builder.OpenElement(46, "label");
            builder.AddAttribute(47, "class", "auto-refresh-toggle");
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "type", "checkbox");
            // Reflects the current toggle; the binder parses the checkbox state into the bool, and
            // OnAutoRefreshChanged then creates or disposes the timer to match it.
            builder.AddAttribute(50, "checked", BindConverter.FormatValue(_autoRefresh));
            builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                _autoRefresh = value;
                OnAutoRefreshChanged();
            }, _autoRefresh));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n                Auto-refresh (2s)\n            ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Source file
            builder.OpenElement(53, "p");
            builder.AddAttribute(54, "class", "hint");
            builder.AddMarkupContent(55, "\n        Source: ");
            builder.OpenElement(56, "code");
            builder.AddContent(57, LogSvc.LogFilePath);
            builder.CloseElement();
            // Only a warning marker is added after the path; the page still renders the rest even
            // when the file is absent.
            if (!LogSvc.LogFileExists)
            {
                builder.AddMarkupContent(58, "<span class=\"error-msg\" style=\"margin-left: 0.5rem;\">file not found</span>");
            }
            builder.CloseElement();

            if (_lines.Count == 0)
            {
                builder.OpenElement(59, "p");
                builder.AddAttribute(60, "style", "color: #888; font-style: italic; margin-top: 1rem;");
                // With no lines, the existence check tells apart a filter that matched nothing and
                // a file that has not been created yet.
                builder.AddContent(61, LogSvc.LogFileExists
                    ? "No lines match the current filter."
                    : "Log file does not exist yet. Once the service writes its first entry, it will appear here.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(62, "pre");
                builder.AddAttribute(63, "class", "log-pre");
                foreach (var line in _lines)
                {
                    builder.OpenElement(64, "span");
                    // When ClassForLine returns an empty string, the class is just log-line plus a
                    // trailing space, which gets the default colour.
                    builder.AddAttribute(65, "class", "log-line " + ClassForLine(line));
                    builder.AddContent(66, line);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(67, "p");
                builder.AddAttribute(68, "class", "hint");
                builder.AddAttribute(69, "style", "margin-top: 0.5rem;");
                builder.AddContent(70, LineCountSummary());
                builder.CloseElement();
            }

            builder.CloseElement();

            // The style block is emitted after the card on every render, so the classes above take
            // effect without a separate stylesheet.
            builder.AddMarkupContent(71, PageStyles);
        }

        protected override void OnInitialized()
        {
            // Loads the first read before the first render, so the page opens with lines and not
            // the placeholder.
            Refresh();
        }

        private void Refresh()
        {
            _loading = true;
            try
            {
                // Only the three option values map to a level; the empty string and any other text
                // give null, which ReadTail receives as no minimum level.
                LogLevel? minParsed = _minLevel switch
                {
                    "Info" => LogLevel.Info,
                    "Warn" => LogLevel.Warn,
                    "Error" => LogLevel.Error,
                    _ => null
                };
                // ToList materializes the result, so the render loop and the count summary work on
                // a fixed snapshot and not on a lazily re-read sequence.
                _lines = LogSvc.ReadTail(_lineCount, minParsed).ToList();
            }
            finally
            {
                // The finally block resets the flag even when the read throws; the exception
                // itself still propagates, to the event pipeline or to the timer's catch.
                _loading = false;
            }
        }

        private void OnAutoRefreshChanged()
        {
            if (_autoRefresh)
            {
                // The first tick fires two seconds after the toggle and then repeats every two
                // seconds; the callback runs on a thread-pool thread, not on the renderer.
                _autoRefreshTimer = new Timer(async _ =>
                {
                    // Interlocked on _autoRefreshInFlight is atomic across
                    // threads, so at most one tick is dispatched at once.
                    if (Interlocked.CompareExchange(ref _autoRefreshInFlight, 1, 0) != 0)
                    {
                        // Previous tick still running -- skip this one.
                        return;
                    }

                    try
                    {
                        // Refresh and StateHasChanged run on the renderer's synchronization
                        // context. StateHasChanged is needed because a timer tick is not a UI
                        // event, so Blazor would not re-render on its own.
                        // Awaited, so the flag stays set until the dispatched refresh has run.
                        await InvokeAsync(() =>
                        {
                            Refresh();
                            StateHasChanged();
                        });
                    }
                    catch
                    {
                        // A failed read keeps the last lines on screen; the next tick tries again.
                        // Nothing may escape this async timer callback.
                    }
                    finally
                    {
                        // The flag is cleared on success and on failure alike, so one failed
                        // refresh cannot stop every later tick.
                        Interlocked.Exchange(ref _autoRefreshInFlight, 0);
                    }
                }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
            }
            else
            {
                // Disposing stops future ticks, and clearing the field lets the next toggle-on
                // create a fresh timer.
                _autoRefreshTimer?.Dispose();
                _autoRefreshTimer = null;
            }
        }

        public void Dispose()
        {
            // Stops future ticks when the component is removed from the page; the field is left as
            // is because the component is not reused afterwards.
            _autoRefreshTimer?.Dispose();
        }

        private string LineCountSummary()
        {
            // For example, 1 line with no filter gives "Showing 1 line."; 500 lines with Warn
            // gives "Showing 500 lines at Warn or higher."
            var sb = new StringBuilder();
            sb.Append("Showing ").Append(_lines.Count).Append(" line");
            if (_lines.Count != 1) sb.Append('s');
            // Uses the raw option value, so the text names the level the user selected; an empty
            // filter adds no level clause.
            if (_minLevel.Length > 0) sb.Append(" at ").Append(_minLevel).Append(" or higher");
            sb.Append('.');
            return sb.ToString();
        }

        // Heuristic class-by-line so the CSS can paint warn/err colors.
        private static string ClassForLine(string line)
        {
            // Lowercasing makes the match case-insensitive, so a line containing " ERROR " and one
            // containing " error " both get the error class.
            var lower = line.ToLowerInvariant();
            // The checks run from most to least severe and the first hit wins: a line with both "
            // warn " and " error " is classed error. Each keyword needs a space on both sides, so
            // a level at the very start of a line or followed by a colon gets no class.
            if (lower.Contains(" fatal ")) return "fatal";
            if (lower.Contains(" error ")) return "error";
            if (lower.Contains(" warn "))  return "warn";
            if (lower.Contains(" debug ")) return "debug";
            if (lower.Contains(" trace ")) return "trace";
            return "";
        }
    }
}
