/*
 * Lays out every routed page by hand with a RenderTreeBuilder: a header with the nav links, the
 * running version and update controls, then the page body inside main, then one global style
 * block. The nav links and update controls are hidden whenever the current path is the setup
 * wizard. A flag tracks that: it is set once in OnInitialized and recomputed on every
 * LocationChanged event, and the handler is removed in Dispose. The update buttons call
 * UpdateService.CheckAsync and ApplyAsync. The private flags they set decide which buttons are
 * enabled and which status message is shown on the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace service.Shared;

/// <summary>
/// Layout component that subscribes to navigation events, so it implements IDisposable to remove
/// that subscription when the layout is torn down.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Raw style markup written after main on every render. The classes it defines are shared by
    /// the header built below and by the pages shown in Body.
    /// </summary>
    private const string LayoutStyles = """
        <style>
            /*
                Global styles for the embedded UI. MainLayout wraps every routed
                page so anything declared here is available app-wide.

                Sections, in order:
                  1. Page chrome (body, header, nav, main, .card)
                  2. Status-page primitives (.stat, .badge, .error)
                  3. Buttons -- the bare `button` rule defines the
                     primary blue style; .secondary and :disabled are
                     modifiers; button.dismiss overrides for the
                     icon-style error-banner close button (qualified
                     with the element name to keep specificity high
                     and intent obvious).
                  4. Form primitives (.field, .input, .hint, .saved-msg,
                     .error-msg, .checkbox-label, .section-divider,
                     .validation-message, .error-list, .link-danger,
                     .link-secondary -- both with :hover states)
                  5. Destination editor (.destination-card and the
                     aliases / picker subtree). Used by the shared
                     DestinationCard component, rendered from both
                     Config and Setup.

                Page-specific rules (Config's .field-row, Setup's .setup-card,
                .step-*, .welcome*, .nav-actions, .summary) stay in the
                respective page style blocks.
            */

            /* 1. Page chrome */
            body { font-family: -apple-system, Segoe UI, sans-serif; margin: 0; background: #f5f5f7; color: #1d1d1f; }
            header { background: #1d1d1f; color: white; padding: 1rem 2rem; display: flex; align-items: center; gap: 2rem; }
            header h1 { margin: 0; font-size: 1.25rem; font-weight: 500; }
            header nav { display: flex; gap: 1.25rem; }
            header nav a { color: #aaa; text-decoration: none; font-size: 0.95rem; padding: 0.25rem 0; border-bottom: 2px solid transparent; }
            header nav a:hover { color: white; }
            header nav a.active { color: white; border-bottom-color: #0071e3; }
            /* Right-aligned cluster: version + check/update controls */
            .header-update { margin-left: auto; display: flex; align-items: center; gap: 0.75rem; flex-wrap: wrap; }
            .header-version { color: #aaa; font-family: ui-monospace, Consolas, monospace; font-size: 0.85rem; }
            .header-btn { background: transparent; color: #ddd; border: 1px solid #555; padding: 0.3rem 0.75rem; border-radius: 6px; font-size: 0.85rem; cursor: pointer; }
            .header-btn:hover:not(:disabled) { background: #2c2c2e; color: white; border-color: #777; }
            .header-btn:disabled { opacity: 0.5; cursor: not-allowed; }
            .header-btn-primary { background: #0071e3; color: white; border-color: #0071e3; }
            .header-btn-primary:hover:not(:disabled) { background: #0077ed; border-color: #0077ed; }
            .header-msg { font-size: 0.8rem; padding: 0.2rem 0.5rem; border-radius: 4px; max-width: 28rem; }
            .header-msg-ok { color: #b8e0c2; }
            .header-msg-err { color: #f5b8b8; cursor: help; word-break: break-word; }
            main { max-width: 900px; margin: 2rem auto; padding: 0 2rem; }
            .card { background: white; border-radius: 8px; padding: 1.5rem; box-shadow: 0 1px 3px rgba(0,0,0,0.05); margin-bottom: 1rem; }
            .card h2 { margin-top: 0; font-size: 1.1rem; font-weight: 500; color: #555; }
            /* Two cards side-by-side. Stacks on narrow viewports (the 600px
               breakpoint is roughly where the header itself starts to wrap). */
            .card-row { display: grid; grid-template-columns: 1fr 1fr; gap: 1rem; margin-bottom: 1rem; }
            .card-row .card { margin-bottom: 0; }
            @media (max-width: 600px) { .card-row { grid-template-columns: 1fr; } }

            /* 2. Status-page primitives */
            .stat { display: flex; justify-content: space-between; padding: 0.5rem 0; border-bottom: 1px solid #eee; }
            .stat:last-child { border-bottom: none; }
            .stat-label { color: #666; }
            .stat-value { font-family: ui-monospace, Consolas, monospace; }
            .badge { display: inline-block; padding: 2px 10px; border-radius: 12px; font-size: 0.85em; font-weight: 500; }
            .badge-running { background: #d4edda; color: #155724; }
            .badge-paused  { background: #fff3cd; color: #856404; }
            .badge-stopped { background: #f8d7da; color: #721c24; }
            .badge-error   { background: #f8d7da; color: #721c24; }
            .error { background: #fff3cd; color: #856404; padding: 0.75rem 1rem; border-radius: 6px; margin-top: 0.75rem; }
            .error-header { display: flex; justify-content: space-between; align-items: center; margin-bottom: 0.25rem; }
            .error-body { font-family: ui-monospace, Consolas, monospace; font-size: 0.9em; word-break: break-word; }

            /* 3. Buttons */
            button { background: #0071e3; color: white; border: none; padding: 0.5rem 1.25rem; border-radius: 6px; font-size: 0.95rem; cursor: pointer; }
            button:hover { background: #0077ed; }
            button:disabled { opacity: 0.6; cursor: not-allowed; }
            button.secondary { background: white; color: #1d1d1f; border: 1px solid #d2d2d7; }
            button.secondary:hover { background: #f5f5f7; }
            /* `button.dismiss` rather than bare `.dismiss` for two reasons:
               (1) higher specificity (0,1,1 element+class beats the generic
               `button` rule's 0,0,1) makes the override unambiguous to any
               reader, even one expecting equal-specificity / source-order
               semantics; (2) it documents intent -- this rule applies only
               to button elements with class="dismiss", never some other
               element that happens to use the class.

               NB: properties this rule doesn't override still come from the
               generic `button` rule (CSS doesn't fall through specificity
               layers based on source order). That's why `border-radius` is
               declared explicitly here -- without it, the bare `button` rule
               leaks its 6px corner radius into the icon-style close
               button. */
            button.dismiss { background: none; color: #856404; border: none; padding: 0 0.5rem; cursor: pointer; font-size: 1.2rem; line-height: 1; border-radius: 4px; }
            button.dismiss:hover { background: rgba(133, 100, 4, 0.1); color: #856404; }

            /* 4. Form primitives */
            .field { margin-bottom: 1rem; }
            .field label { display: block; font-size: 0.9rem; color: #555; margin-bottom: 0.25rem; }
            .input { width: 100%; padding: 0.5rem 0.75rem; border: 1px solid #d2d2d7; border-radius: 6px; font-size: 1rem; box-sizing: border-box; }
            .input:focus { outline: none; border-color: #0071e3; }
            .hint { color: #888; font-size: 0.85rem; font-weight: normal; }
            .saved-msg { color: #155724; background: #d4edda; padding: 0.4rem 0.75rem; border-radius: 6px; font-size: 0.9rem; }
            .error-msg { color: #721c24; background: #f8d7da; padding: 0.4rem 0.75rem; border-radius: 6px; font-size: 0.9rem; }
            .checkbox-label { display: flex; align-items: center; gap: 0.5rem; cursor: pointer; font-weight: normal; }
            .section-divider { font-size: 1rem; color: #555; font-weight: 500; margin: 1.5rem 0 0.75rem; padding-top: 1rem; border-top: 1px solid #eee; }
            .validation-message { color: #b00020; font-size: 0.85rem; margin-top: 0.25rem; }
            .error-list { margin-top: 0.75rem; display: flex; flex-direction: column; gap: 0.25rem; }
            .link-danger { background: none; color: #b00020; border: none; padding: 0.25rem 0.5rem; cursor: pointer; font-size: 0.9rem; }
            .link-danger:hover { background: #fdf0f3; border-radius: 4px; }
            .link-secondary { background: none; color: #0071e3; border: none; padding: 0.25rem 0.5rem; cursor: pointer; font-size: 0.9rem; }
            .link-secondary:hover { background: #f0f7ff; border-radius: 4px; }

            /* 5. Destination editor (rendered by the DestinationCard component) */
            .destination-card { border: 1px solid #e5e5e7; border-radius: 8px; padding: 1rem; margin-bottom: 0.75rem; background: #fafafa; }
            .destination-header { display: flex; justify-content: space-between; align-items: center; margin-bottom: 0.75rem; }
            .destination-header h3 { margin: 0; font-size: 1rem; font-weight: 500; }
            .api-key-actions { display: flex; justify-content: space-between; align-items: center; gap: 0.75rem; margin-top: 0.25rem; flex-wrap: wrap; }
            .aliases-section { margin-top: 0.75rem; padding-top: 0.75rem; border-top: 1px dashed #ddd; }
            .aliases-header { display: flex; align-items: baseline; gap: 0.75rem; margin-bottom: 0.5rem; flex-wrap: wrap; }
            .aliases-header h4 { margin: 0; font-size: 0.9rem; font-weight: 500; color: #555; }
            .alias-row { display: grid; grid-template-columns: 1fr 1fr auto; gap: 0.5rem; margin-bottom: 0.4rem; align-items: center; }
            .alias-row .input { padding: 0.35rem 0.6rem; font-size: 0.9rem; }
            .alias-row .link-danger { font-size: 1.2rem; line-height: 1; padding: 0.1rem 0.5rem; }
            .aliases-actions { display: flex; gap: 0.75rem; margin-top: 0.5rem; flex-wrap: wrap; }
            .alias-picker { margin-top: 0.75rem; padding: 0.75rem; background: white; border: 1px solid #d2d2d7; border-radius: 6px; }
            .picker-header { display: flex; justify-content: space-between; align-items: center; margin-bottom: 0.5rem; }
            .picker-header strong { font-size: 0.9rem; color: #555; }
            .picker-list { list-style: none; padding: 0; margin: 0; max-height: 300px; overflow-y: auto; }
            .picker-list li { padding: 0.35rem 0; border-bottom: 1px solid #f0f0f0; }
            .picker-list li:last-child { border-bottom: none; }
            .alias-name { font-weight: 500; }
            .alias-guid-hint { color: #888; font-family: ui-monospace, Consolas, monospace; font-size: 0.8rem; margin-left: 0.5rem; }
        </style>
        """;

    /// <summary>
    /// True while the base-relative path is "setup" or lies under "setup/". It suppresses the nav
    /// and the update buttons so the wizard header shows only the title and version.
    /// </summary>
    private bool _inWizard;

    /// <summary>
    /// Result of the most recent update check. It is null before any check and for the whole time a
    /// check is running, because OnCheckForUpdate clears it first.
    /// </summary>
    private UpdateCheckOutcome? _check;
    /// <summary>
    /// While true, the check button reads "Checking…" and is disabled.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// While true, both buttons are disabled, which keeps a check and an apply from overlapping.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Text returned by the last apply attempt. When it is non-null it takes the place of any check
    /// outcome in the status area.
    /// </summary>
    private string? _applyMessage;
    /// <summary>
    /// Set from the last apply result. Once true, the "Update to" button stays hidden until the
    /// next check resets it.
    /// </summary>
    private bool _applySuccess;

    [Inject] private UpdateService Updater { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, and Blazor's diffing
    /// matches frames by them. Keep every number unique and increasing, and never compute them.
    /// Every OpenElement or OpenComponent needs its matching Close call in the same branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddMarkupContent(1, "<h1>Calbevan Radio Service</h1>");

        // The nav block opens and closes inside this branch, so the element tree stays balanced
        // whichever way it goes.
        if (!_inWizard)
        {
            builder.OpenElement(2, "nav");

            builder.OpenComponent<NavLink>(3);
            // An empty href points at the app base. NavLinkMatch.All keeps "Status" active only on
            // the exact root; a prefix match would light it up on every page, since all paths
            // start with the base.
            builder.AddComponentParameter(4, "href", "");
            builder.AddComponentParameter(5, "Match", NavLinkMatch.All);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, "Status")));
            builder.CloseComponent();
            // Literal whitespace between the links, so they keep the same spacing as hand-written
            // markup.
            builder.AddMarkupContent(8, "\r\n            ");

            builder.OpenComponent<NavLink>(9);
            builder.AddComponentParameter(10, "href", "config");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, "Configuration")));
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\r\n            ");

            builder.OpenComponent<NavLink>(14);
            builder.AddComponentParameter(15, "href", "logs");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, "Logs")));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // This container is always rendered, so the version string stays visible even inside the
        // wizard.
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "header-update");

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "header-version");
        builder.AddAttribute(22, "title", "Current version");
        builder.AddContent(23, Updater.CurrentVersion);
        builder.CloseElement();

        // The check and apply controls appear only for an installed service and only outside the
        // wizard.
        if (Updater.IsInstalled && !_inWizard)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "header-btn");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCheckForUpdate));
            // Disabled during either operation, so clicking again cannot start a second CheckAsync
            // while one is pending or while an apply runs.
            builder.AddAttribute(28, "disabled", _checking || _applying);
            builder.AddContent(29, _checking ? "Checking…" : "Check for updates");
            builder.CloseElement();

            // Read once into a local so the null test and the property reads below all use the
            // same outcome object.
            var check = _check;
            // Example: a check that reports an available update shows "Update to" plus
            // AvailableVersion. After a successful apply, _applySuccess hides this button again,
            // while the success message stays.
            if (check is not null && check.HasUpdate && !_applySuccess)
            {
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "header-btn header-btn-primary");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnApplyUpdate));
                builder.AddAttribute(34, "disabled", _applying);
                builder.AddContent(35, _applying ? "Updating…" : "Update to " + check.AvailableVersion);
                builder.CloseElement();
            }

            // The live region is emitted whenever the controls are, even when it is empty. Screen
            // readers announce messages added to an existing polite region, but may miss one that
            // arrives together with its container.
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "header-status");
            builder.AddAttribute(38, "role", "status");
            builder.AddAttribute(39, "aria-live", "polite");

            // An apply message wins over the check outcome. After a failed apply, the error text
            // is shown in place of the earlier check result, styled as an error because
            // _applySuccess is false.
            if (_applyMessage != null)
            {
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "header-msg " + (_applySuccess ? "header-msg-ok" : "header-msg-err"));
                builder.AddContent(42, _applyMessage);
                builder.CloseElement();
            }
            else if (_check is { } outcome)
            {
                // UpToDate is tested before Error. An outcome with neither adds no message here; a
                // pending update is signalled only by the primary button above.
                if (outcome.UpToDate)
                {
                    builder.AddMarkupContent(43, "<span class=\"header-msg header-msg-ok\">✓ Up to date</span>");
                }
                else if (outcome.Error != null)
                {
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "header-msg header-msg-err");
                    // The full error also goes into the title attribute, so hovering shows it when
                    // the 28rem-wide message wraps awkwardly.
                    builder.AddAttribute(46, "title", outcome.Error);
                    builder.AddMarkupContent(47, "\r\n                            ✗ ");
                    builder.AddContent(48, outcome.Error);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        // Closes the header-update div opened at sequence 18.
        builder.CloseElement();
        // Closes the header element opened at sequence 0.
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n\r\n");

        builder.OpenElement(50, "main");
        // Body is the routed page's content, supplied by LayoutComponentBase.
        builder.AddContent(51, Body);
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n\r\n");

        // The style block comes last, after main, and is written again on each render as one
        // markup frame.
        builder.AddMarkupContent(53, LayoutStyles);
    }

    /// <summary>
    /// Subscribing here and computing the flag from the current Uri means the first render already
    /// knows whether it is inside the wizard.
    /// </summary>
    protected override void OnInitialized()
    {
        Nav.LocationChanged += OnLocationChanged;
        UpdateInWizard(Nav.Uri);
    }

    /// <summary>
    /// Navigation is not a UI event on this component, so nothing re-renders it automatically.
    /// InvokeAsync runs StateHasChanged on the component's dispatcher. The returned task is
    /// discarded so the handler can stay synchronous.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        UpdateInWizard(e.Location);
        _ = InvokeAsync(StateHasChanged);
    }

    private void UpdateInWizard(string url)
    {
        var relative = Nav.ToBaseRelativePath(url);
        _inWizard = relative.Equals("setup", StringComparison.OrdinalIgnoreCase)
                 || relative.StartsWith("setup/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All earlier results are cleared before the await. The re-render that runs when the handler
    /// first yields then shows "Checking…" with no stale message or stale "Update to" button.
    /// Resetting _applySuccess brings the update button back if a newer version is found.
    /// </summary>
    private async Task OnCheckForUpdate()
    {
        _check = null;
        _checking = true;
        _applyMessage = null;
        _applySuccess = false;
        try
        {
            // If CheckAsync throws, _check stays null and the exception propagates after the
            // finally block. In that case no status message is rendered.
            _check = await Updater.CheckAsync();
        }
        finally
        {
            // Runs on success or failure, so the check button cannot stay stuck in its disabled
            // "Checking…" state.
            _checking = false;
        }
    }

    /// <summary>
    /// Clearing _applyMessage first removes any earlier message while the apply runs. _applySuccess
    /// is not reset here; it is overwritten from the outcome when ApplyAsync returns.
    /// </summary>
    private async Task OnApplyUpdate()
    {
        _applying = true;
        _applyMessage = null;
        try
        {
            // Message and success flag come straight from the service outcome. If ApplyAsync
            // throws instead, both keep the values they had before the click, and _applyMessage
            // stays null.
            var outcome = await Updater.ApplyAsync();
            _applyMessage = outcome.Message;
            _applySuccess = outcome.Success;
        }
        finally
        {
            // Re-enables both buttons whether the apply finished or threw.
            _applying = false;
        }
    }

    /// <summary>
    /// Removing the handler stops NavigationManager from holding a reference to this disposed
    /// layout and calling StateHasChanged on it after later navigations.
    /// </summary>
    public void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
    }
}
