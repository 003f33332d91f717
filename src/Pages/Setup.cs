/*
 * Runs a four-step first-run wizard that loads the stored route configuration into editable form
 * models, lets the operator edit and probe them, and writes the result back. The render tree is
 * built by hand: BuildRenderTree draws the shared header and hands off to one step renderer per
 * value of _step. OnInitialized fills the database form and destination list once; OnNext and
 * OnBack move between steps and always reset transient indicators through ClearTransientStepState.
 * Connection tests, API-key tests and the group-alias fetch run on the thread pool, and the alias
 * fetch is tagged with _fetchGeneration so a result that arrives after a step change is discarded.
 * OnFinish converts the forms into a RouteConfiguration, saves it, asks the PumpController to
 * reload and navigates to the dashboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NLog;
using service.Shared;

namespace service.Pages;

/// <summary>
/// First-run setup wizard, served at "/setup". Walks the operator through the
/// source-database settings and zero or more Gundi destinations before the
/// pump starts.
///
/// Step 1 (Welcome) explains what's being configured and what comes next.
/// Steps 2-3 are editable forms backed by the shared <see cref="DbFormModel"/>
/// / <see cref="DestinationFormModel"/> view-models (also used by the manual
/// Configuration page). Step 4 is a summary with the Finish button that saves
/// the configuration and navigates to the dashboard.
/// </summary>
[Route("/setup")]
public class Setup : ComponentBase
{
    /// <summary>
    /// Used for the Cancel button on step 1 and for the redirect to "/" after a successful save.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Only used once a save succeeds, to ask the running pump to reload its configuration.
    /// </summary>
    [Inject] private PumpController Controller { get; set; } = null!;
    /// <summary>
    /// Loaded on init and again before every probe and save, so each one sees the currently stored
    /// password.
    /// </summary>
    [Inject] private ConfigService ConfigSvc { get; set; } = null!;

    /// <summary>
    /// Stays between 1 and 4: OnNext is only wired to buttons on steps 1-3, and OnBack never
    /// decrements below 1.
    /// </summary>
    private int _step = 1; // 1: welcome, 2: database, 3: destinations, 4: review

    // Working state for the form steps
    private DbFormModel _dbForm = new();
    /// <summary>
    /// List order is the card order on screen and the order saved into gundiConnections. The
    /// index-based handlers below depend on it.
    /// </summary>
    private List<DestinationFormModel> _destinations = [];

    // Test / save / fetch-aliases indicators
    private bool _testing;
    /// <summary>
    /// Null means no result is shown. It is cleared on every step change, so a stale result never
    /// appears when step 2 is re-entered.
    /// </summary>
    private TestResult? _testResult;
    /// <summary>
    /// Disables both Back and Finish on step 4 while OnFinish is running.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Rendered on both step 2 and step 4, because OnFinish can move the operator back to step 2
    /// with this message set.
    /// </summary>
    private string? _saveError;

    // Group-alias picker state. The picker belongs to exactly one destination
    // at a time (only one card can be open) — track which one via the
    // DestinationFormModel reference itself, not an index, so it stays valid
    // if some other operation reorders `_destinations` mid-flight.
    private List<GroupAlias>? _availableAliases;
    /// <summary>
    /// One error string shared by every card. It is only meaningful for the card whose picker is
    /// open.
    /// </summary>
    private string? _aliasFetchError;
    /// <summary>
    /// Set while a fetch is in flight, so that opening a second picker does not start a duplicate
    /// query.
    /// </summary>
    private bool _fetchingAliases;
    private DestinationFormModel? _pickerOpenForDest;

    // Tokens stamped on async operations so a slow reader's result is dropped
    // when the user has since clicked Back / moved to a different step.
    private int _fetchGeneration;

    /// <summary>
    /// Inserted with AddMarkupContent, so the tags render as HTML and are not escaped as text. It
    /// is a constant, so no form input ever reaches it.
    /// </summary>
    private const string WelcomeMarkup =
        "<div class=\"welcome\"><p>This wizard will help you configure the Gundi Radio Service. We'll walk through:</p>\r\n" +
        "            <ul class=\"welcome-bullets\"><li>The <strong>source database</strong> the service reads radio location data from.</li>\r\n" +
        "                <li>One or more <strong>Gundi destinations</strong> the service forwards observations to.</li>\r\n" +
        "                <li>A quick <strong>verification step</strong> before saving, so you don't have to dig through logs to find out a typo broke the pump.</li></ul>\r\n" +
        "            <p class=\"hint\">You can skip the destinations step and come back later (e.g., if you still need to fetch an API key from Gundi). The pump will idle until at least one destination is configured.</p></div>";

    /// <summary>
    /// Shown at the top of step 3 whether or not any cards exist.
    /// </summary>
    private const string DestinationsHintMarkup =
        "<p class=\"hint\" style=\"margin-top: 0;\">\r\n" +
        "            Add the Gundi or EarthRanger destinations the pump should forward observations to.\r\n" +
        "            You can add zero destinations now and come back later from the Configuration page;\r\n" +
        "            the pump will idle until at least one destination is configured.\r\n" +
        "        </p>";

    /// <summary>
    /// Appended after the card on every render, whichever step is active.
    /// </summary>
    private const string SetupStyles =
        "<style>\r\n" +
        "    /* Wizard-specific. Form primitives, destination-card, and alias\r\n" +
        "       picker styles all live in MainLayout's global block since\r\n" +
        "       they're shared with the manual Configuration page. */\r\n" +
        "    .setup-card { max-width: 720px; margin: 0 auto; }\r\n" +
        "    .step-header { margin-bottom: 1.25rem; }\r\n" +
        "    .step-header h2 { margin: 0; }\r\n" +
        "    .step-counter { display: block; color: #888; font-size: 0.85rem; text-transform: uppercase; letter-spacing: 0.05em; margin-bottom: 0.25rem; }\r\n" +
        "    .welcome p { line-height: 1.5; }\r\n" +
        "    .welcome-bullets { line-height: 1.6; padding-left: 1.25rem; }\r\n" +
        "    .step-actions { margin-top: 1rem; display: flex; gap: 0.75rem; align-items: center; flex-wrap: wrap; }\r\n" +
        "    .nav-actions { margin-top: 1.5rem; padding-top: 1rem; border-top: 1px solid #eee; display: flex; justify-content: space-between; gap: 0.75rem; }\r\n" +
        "    .summary { line-height: 1.7; }\r\n" +
        "</style>";

    // ----------------- Rendering -----------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title through its ChildContent fragment.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Setup — Gundi Radio Service")));
        builder.CloseComponent();

        // Sequence numbers in this method are fixed literals. The renderer diffs frames by these
        // numbers, so each one must stay unique within the method.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card setup-card");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "step-header");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "step-counter");
        builder.AddContent(9, "Step ");
        // The int is rendered as text, so step 3 shows as "Step 3 of 4".
        builder.AddContent(10, _step);
        builder.AddContent(11, " of 4");
        builder.CloseElement();
        builder.OpenElement(12, "h2");
        builder.AddContent(13, StepTitle());
        builder.CloseElement();
        builder.CloseElement();

        // Exactly one step renders at a time. Each step has its own region sequence (14-17), so a
        // step change makes the diff replace the whole region instead of trying to match one
        // step's frames against another's.
        if (_step == 1)
        {
            builder.OpenRegion(14);
            RenderWelcomeStep(builder);
            builder.CloseRegion();
        }
        else if (_step == 2)
        {
            builder.OpenRegion(15);
            RenderDatabaseStep(builder);
            builder.CloseRegion();
        }
        else if (_step == 3)
        {
            builder.OpenRegion(16);
            RenderDestinationsStep(builder);
            builder.CloseRegion();
        }
        else if (_step == 4)
        {
            builder.OpenRegion(17);
            RenderReviewStep(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();

        builder.AddMarkupContent(18, SetupStyles);
    }

    private void RenderWelcomeStep(RenderTreeBuilder builder)
    {
        // Raw markup of the constant above, followed by the Cancel and Get started buttons.
        builder.AddMarkupContent(0, WelcomeMarkup);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "nav-actions");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "secondary");
        // On step 1, OnBack navigates to "/", so this button leaves the wizard.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddContent(7, "Cancel");
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnWelcomeNext));
        builder.AddContent(11, "Get started");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDatabaseStep(RenderTreeBuilder builder)
    {
        // OnValidSubmit only fires when the DataAnnotationsValidator finds no errors. The submit
        // button at the bottom is the only way to trigger it, because every other button here is
        // type="button".
        builder.OpenComponent<EditForm>(0);
        builder.AddComponentParameter(1, "Model", _dbForm);
        builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnDatabaseStepNext));
        // The EditContext argument goes unused. All bindings read and write _dbForm directly.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(4);
            form.CloseComponent();

            // Reader type
            form.OpenElement(5, "div");
            form.AddAttribute(6, "class", "field");
            form.AddMarkupContent(7, "<label>Reader type</label>");
            // Bound as an int. The "-1" placeholder option is the value that OnTestConnection and
            // EnsureAliasesFetched treat as "no reader selected".
            form.OpenComponent<InputSelect<int>>(8);
            form.AddComponentParameter(9, "class", "input");
            form.AddComponentParameter(10, "Value", _dbForm.ReaderTypeValue);
            form.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _dbForm.ReaderTypeValue = value));
            // ValueExpression lets the EditForm identify this field, which the ValidationMessage
            // below needs to find its errors.
            form.AddComponentParameter(12, "ValueExpression", (Expression<Func<int>>)(() => _dbForm.ReaderTypeValue));
            form.AddComponentParameter(13, "ChildContent", (RenderFragment)(options =>
            {
                options.AddMarkupContent(14, "<option value=\"-1\">— select —</option>");
                // Repeating sequences 15-17 on each iteration is allowed inside a loop; without
                // keys, the diff matches option elements by position.
                foreach (var reader in RadioDataPumpService.supportedReaders)
                {
                    options.OpenElement(15, "option");
                    // The option value is the integer cast of reader.Type, the same cast
                    // ReaderName uses to map the selection back to a display name.
                    options.AddAttribute(16, "value", (int)reader.Type);
                    options.AddContent(17, reader.Name);
                    options.CloseElement();
                }
            }));
            form.CloseComponent();
            form.OpenComponent<ValidationMessage<int>>(18);
            form.AddComponentParameter(19, "For", (Expression<Func<int>>)(() => _dbForm.ReaderTypeValue));
            form.CloseComponent();
            form.CloseElement();

            // Each argument 20-24 becomes a region sequence inside RenderTextField, so the
            // helper's own inner numbers can repeat across calls.
            RenderTextField(form, 20, "<label>Hostname</label>",
                _dbForm.Hostname, value => _dbForm.Hostname = value, () => _dbForm.Hostname,
                placeholder: "localhost", showValidation: true);

            RenderTextField(form, 21, "<label>Database name</label>",
                _dbForm.DatabaseName, value => _dbForm.DatabaseName = value, () => _dbForm.DatabaseName,
                showValidation: true);

            RenderTextField(form, 22, "<label>Username</label>",
                _dbForm.Username, value => _dbForm.Username = value, () => _dbForm.Username,
                showValidation: true);

            // No validation message here: this field may stay blank, and ToRouteConfig is always
            // passed the stored password alongside it.
            RenderTextField(form, 23, "<label>Password</label>",
                _dbForm.NewPassword, value => _dbForm.NewPassword = value, () => _dbForm.NewPassword,
                inputType: "password");

            // No validation message here either, so a blank schema never blocks the Next button.
            RenderTextField(form, 24, "<label>Schema <small class=\"hint\">(PostgreSQL readers only)</small></label>",
                _dbForm.DatabaseSchema, value => _dbForm.DatabaseSchema = value, () => _dbForm.DatabaseSchema,
                placeholder: "public");

            // Connection test
            form.OpenElement(25, "div");
            form.AddAttribute(26, "class", "step-actions");
            form.OpenElement(27, "button");
            // type="button" keeps this click from submitting the EditForm, so a test never
            // triggers validation or advances the step.
            form.AddAttribute(28, "type", "button");
            form.AddAttribute(29, "class", "secondary");
            form.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTestConnection));
            // A false bool drops the disabled attribute entirely. While true, a second click
            // cannot start an overlapping probe.
            form.AddAttribute(31, "disabled", _testing);
            // The async handler's first await lets the component re-render, so "Testing…" appears
            // while the probe runs.
            form.AddContent(32, _testing ? "Testing…" : "Test connection");
            form.CloseElement();
            // Only rendered once OnTestConnection has set a result. ClearTransientStepState
            // removes it on any step change.
            if (_testResult != null)
            {
                form.OpenElement(33, "span");
                form.AddAttribute(34, "class", _testResult.Success ? "saved-msg" : "error-msg");
                form.AddContent(35, _testResult.Success ? "✓" : "✗");
                form.AddContent(36, " ");
                form.AddContent(37, _testResult.Message);
                form.CloseElement();
            }
            form.CloseElement();

            // Navigation
            form.OpenElement(38, "div");
            form.AddAttribute(39, "class", "nav-actions");
            form.OpenElement(40, "button");
            form.AddAttribute(41, "type", "button");
            form.AddAttribute(42, "class", "secondary");
            form.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
            form.AddContent(44, "Back");
            form.CloseElement();
            // The only submit button in the form. It runs validation, then OnDatabaseStepNext if
            // validation passes.
            form.AddMarkupContent(45, "<button type=\"submit\">Next</button>");
            form.CloseElement();

            // Finish sends the operator back here when the database values fail to convert.
            if (_saveError != null)
            {
                form.OpenElement(46, "div");
                form.AddAttribute(47, "class", "error-msg");
                form.AddAttribute(48, "style", "margin-top: 0.75rem;");
                form.AddContent(49, _saveError);
                form.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one labelled InputText bound to a form property. The caller supplies the getter
    /// expression so validation messages can locate the field.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string labelMarkup,
        string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression,
        string? placeholder = null, string? inputType = null, bool showValidation = false)
    {
        // The region gives each call its own sequence space, so the fixed numbers 0-11 below are
        // safe to reuse for every field.
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.AddMarkupContent(2, labelMarkup);

        builder.OpenComponent<InputText>(3);
        builder.AddComponentParameter(4, "class", "input");
        // Sequence 5 is skipped when no type is given. Sequences only have to increase, not be
        // contiguous.
        if (inputType != null)
        {
            builder.AddComponentParameter(5, "type", inputType);
        }
        if (placeholder != null)
        {
            builder.AddComponentParameter(6, "placeholder", placeholder);
        }
        builder.AddComponentParameter(7, "Value", value);
        // setValue writes straight into _dbForm. EventCallback then re-renders this component.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
        // InputText throws if ValueExpression is missing, so it is passed even when no validation
        // message is shown.
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();

        // Only the required fields ask for a message: hostname, database name and username.
        if (showValidation)
        {
            builder.OpenComponent<ValidationMessage<string?>>(10);
            builder.AddComponentParameter(11, "For", valueExpression);
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one DestinationCard per model plus the add button, the validation error list and the
    /// navigation buttons.
    /// </summary>
    private void RenderDestinationsStep(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, DestinationsHintMarkup);

        if (_destinations.Count == 0)
        {
            builder.AddMarkupContent(1, "<p style=\"color: #888; font-style: italic;\">No destinations yet.</p>");
        }
        else
        {
            for (var i = 0; i < _destinations.Count; i++)
            {
                // Each lambda captures this per-iteration copy. Capturing i directly would make
                // every card's callbacks see the final loop value, which is _destinations.Count.
                var idx = i;
                var dest = _destinations[idx];

                builder.OpenComponent<DestinationCard>(2);
                builder.AddComponentParameter(3, "Dest", dest);
                // True for at most one card: the one whose model is the same object as
                // _pickerOpenForDest.
                builder.AddComponentParameter(4, "PickerOpen", ReferenceEquals(_pickerOpenForDest, dest));
                // The fetch state and alias list are shared by all cards. Only the open picker
                // shows them.
                builder.AddComponentParameter(5, "FetchingAliases", _fetchingAliases);
                builder.AddComponentParameter(6, "AliasFetchError", _aliasFetchError);
                builder.AddComponentParameter(7, "AvailableAliases", _availableAliases);
                builder.AddComponentParameter(8, "SendEverythingDetail",
                    "Leave on for typical setups. Turn off to forward only specific radio groups using the alias list below.");
                // The index is fixed at render time. After a removal the list shifts, and the next
                // render rebuilds these callbacks with the new indexes.
                builder.AddComponentParameter(9, "OnRemove", EventCallback.Factory.Create(this, () => OnRemoveDestination(idx)));
                builder.AddComponentParameter(10, "OnTestApiKey", EventCallback.Factory.Create(this, () => OnTestApiKey(idx)));
                builder.AddComponentParameter(11, "OnAddAlias", EventCallback.Factory.Create(this, () => OnAddAlias(idx)));
                builder.AddComponentParameter(12, "OnRemoveAlias", EventCallback.Factory.Create<int>(this, aliasIdx => OnRemoveAlias(idx, aliasIdx)));
                // Passed by reference, not index, to match how _pickerOpenForDest tracks the
                // owning card.
                builder.AddComponentParameter(13, "OnOpenPicker", EventCallback.Factory.Create(this, () => OnOpenPicker(dest)));
                builder.AddComponentParameter(14, "OnClosePicker", EventCallback.Factory.Create(this, OnClosePicker));
                builder.AddComponentParameter(15, "OnTogglePickedAlias", EventCallback.Factory.Create<GroupAlias>(this, avail => OnTogglePickedAlias(idx, avail)));
                // Keying on the model object keeps each card component tied to its destination
                // when a card above it is removed.
                builder.SetKey(dest);
                builder.CloseComponent();
            }
        }

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "secondary");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddDestination));
        builder.AddAttribute(20, "style", "margin-top: 0.5rem;");
        builder.AddContent(21, "+ Add destination");
        builder.CloseElement();

        // Filled by OnDestinationsStepNext. Any edit handler that clears the list makes these
        // messages disappear on the next render.
        if (_destinationErrors.Count > 0)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "error-list");
            foreach (var error in _destinationErrors)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "error-msg");
                builder.AddContent(26, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "nav-actions");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "secondary");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddContent(33, "Back");
        builder.CloseElement();
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "type", "button");
        // Unlike step 2, there is no EditForm here. Validation runs by hand in
        // OnDestinationsStepNext.
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDestinationsStepNext));
        builder.AddContent(37, "Next");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Read-only summary of the collected values, with Finish to save them and Back to edit.
    /// </summary>
    private void RenderReviewStep(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<p>Ready to save:</p>");

        builder.OpenElement(1, "ul");
        builder.AddAttribute(2, "class", "summary");

        builder.OpenElement(3, "li");
        builder.AddMarkupContent(4, "<strong>Reader type:</strong> ");
        // Shows "(not selected)" when the reader value matches no supported reader, such as the -1
        // placeholder.
        builder.AddContent(5, ReaderName(_dbForm.ReaderTypeValue));
        builder.CloseElement();

        builder.OpenElement(6, "li");
        builder.AddMarkupContent(7, "<strong>Database:</strong> ");
        // AddContent encodes the text, so user-entered values render literally. With Username
        // "svc", Hostname "db1" and DatabaseName "radio", this shows "svc@db1/radio".
        builder.AddContent(8, _dbForm.Username);
        builder.AddContent(9, "@");
        builder.AddContent(10, _dbForm.Hostname);
        builder.AddContent(11, "/");
        builder.AddContent(12, _dbForm.DatabaseName);
        builder.CloseElement();

        builder.OpenElement(13, "li");
        builder.AddMarkupContent(14, "<strong>Destinations:</strong>");
        if (_destinations.Count == 0)
        {
            builder.AddMarkupContent(15, "<em>none yet — pump will idle until you add one.</em>");
        }
        else
        {
            // Gives only a count, for example "2 configured". The cards themselves are not
            // repeated here.
            builder.AddContent(16, $"{_destinations.Count} configured");
        }
        builder.CloseElement();

        builder.CloseElement();

        // Shows exceptions from the general catch in OnFinish. Conversion errors are shown on step
        // 2 instead.
        if (_saveError != null)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "error-msg");
            builder.AddAttribute(19, "style", "margin-top: 0.75rem;");
            builder.AddContent(20, _saveError);
            builder.CloseElement();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "nav-actions");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "type", "button");
        builder.AddAttribute(25, "class", "secondary");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        // Both buttons stay disabled while OnFinish awaits its delay, so Back cannot change _step
        // while navigation is pending.
        builder.AddAttribute(27, "disabled", _saving);
        builder.AddContent(28, "Back");
        builder.CloseElement();
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFinish));
        builder.AddAttribute(32, "disabled", _saving);
        builder.AddContent(33, _saving ? "Saving…" : "Finish");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance, so every visit to /setup starts on step 1, pre-filled from
    /// the stored configuration.
    /// </summary>
    protected override void OnInitialized()
    {
        var existing = ConfigSvc.LoadRouteConfig();
        _dbForm = DbFormModel.From(existing);
        // A null gundiConnections becomes an empty list, so the step-3 code never sees a null
        // list.
        _destinations = (existing.gundiConnections ?? [])
            .Select(DestinationFormModel.From)
            .ToList();
    }

    /// <summary>
    /// The empty string covers values outside 1-4, which the navigation methods never produce.
    /// </summary>
    private string StepTitle() => _step switch
    {
        1 => "Welcome",
        2 => "Source database",
        3 => "Gundi destinations",
        4 => "Review & save",
        _ => ""
    };

    /// <summary>
    /// Linear search by integer cast. No match, as with -1, falls back to "(not selected)".
    /// </summary>
    private string ReaderName(int value)
        => RadioDataPumpService.supportedReaders
            .FirstOrDefault(r => (int)r.Type == value)?.Name ?? "(not selected)";

    // ----------------- Wizard navigation -----------------

    private void OnBack()
    {
        // Shared by the Cancel button on step 1 and the Back buttons on steps 2-4.
        if (_step == 1)
        {
            // Cancel from the welcome step: bounce back to the dashboard.
            Nav.NavigateTo("/");
        }
        else
        {
            // Going back also resets transient state, so an alias fetch started on step 3 is
            // discarded if it finishes later.
            _step--;
            ClearTransientStepState();
        }
    }

    /// <summary>
    /// No upper bound check: only the step 1-3 Next handlers call this, so _step reaches at most 4.
    /// </summary>
    private void OnNext()
    {
        _step++;
        ClearTransientStepState();
    }

    /// <summary>
    /// Resets every indicator tied to the step being left. Per-card LastTestResult values live on
    /// the models and are not touched.
    /// </summary>
    private void ClearTransientStepState()
    {
        // Clearing _saveError here means any step change hides a previous save failure.
        _testResult = null;
        _saveError = null;
        _destinationErrors.Clear();
        _pickerOpenForDest = null;
        // Force the alias list to refetch when leaving and re-entering step 3
        // (the user may have changed DB credentials on step 2).
        _availableAliases = null;
        _aliasFetchError = null;
        // Cleared right away, even if a fetch is still running, so re-entering step 3 can start a
        // new fetch. The old fetch's finally block sees a different generation and leaves this
        // flag alone.
        _fetchingAliases = false;
        // Every older fetch now holds a generation that no longer matches, so its result or error
        // is dropped when it returns.
        _fetchGeneration++;
    }

    private void OnWelcomeNext() => OnNext();

    private void OnDatabaseStepNext()
    {
        // DataAnnotationsValidator on the EditForm surfaces per-field errors
        // for required fields. We only need to advance to step 3 here.
        OnNext();
    }

    // Runs on step 3's "Next" button. Validation runs first so
    // the operator gets feedback in-place if any card has missing required
    // fields; we don't advance until everything is clean.
    private void OnDestinationsStepNext()
    {
        // Replaces the list. An empty result means every card passed, so the wizard advances.
        _destinationErrors = ValidateDestinations(_destinations);
        if (_destinationErrors.Count > 0)
        {
            return;
        }
        OnNext();
    }

    // ----------------- Finish / Save -----------------

    private async Task OnFinish()
    {
        // No await happens before SaveRouteConfig, so "Saving…" is only on screen during the delay
        // that follows the save.
        _saving = true;
        _saveError = null;
        try
        {
            // Re-load so ToRouteConfig can fall back to the stored password
            // when no new one was entered on step 2.
            var existing = ConfigSvc.LoadRouteConfig();

            RouteConfiguration newConfig;
            try
            {
                // An InvalidOperationException from converting the database fields sends the
                // operator back to step 2 instead of showing the error here.
                newConfig = _dbForm.ToRouteConfig(existing.Password);
            }
            catch (InvalidOperationException ex)
            {
                _saveError = ex.Message;
                // Sets _step directly instead of calling OnBack, so ClearTransientStepState does
                // not run and _saveError stays visible in step 2's form. The finally block still
                // resets _saving after this return.
                _step = 2;
                return;
            }

            // Select keeps card order, so connections are saved in the order the cards appear.
            newConfig.gundiConnections = _destinations
                .Select(d => d.ToConnection())
                .ToList();

            // Saved before RequestReload, so the reload reads the new file.
            ConfigSvc.SaveRouteConfig(newConfig);

            // Kick the controller so the new config is validated/loaded
            // immediately, then go to the dashboard.
            Controller.RequestReload();

            // Give the controller a beat to populate LastStatus before the
            // navigation lands, so the dashboard doesn't flash a "what
            // happened?" half-second empty state on first paint.
            await Task.Delay(250);

            Nav.NavigateTo("/");
        }
        catch (Exception ex)
        {
            // Shown on step 4 as the exception type name and message, for example "IOException:
            // …", and the operator can press Finish again.
            _saveError = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            _saving = false;
        }
    }

    // ----------------- Destinations helpers -----------------

    private List<string> _destinationErrors = [];

    /// <summary>
    /// Appends a blank card at the end of the list. It will fail validation until its name, URL and
    /// key are filled in.
    /// </summary>
    private void OnAddDestination()
    {
        _destinations.Add(new DestinationFormModel());
        // Adding a card line clears any prior validation errors so the
        // operator doesn't keep seeing yesterday's "Destination #1" message.
        _destinationErrors.Clear();
    }

    /// <summary>
    /// The bounds check covers an index captured by a render that an earlier removal has already
    /// made stale.
    /// </summary>
    private void OnRemoveDestination(int index)
    {
        if (index < 0 || index >= _destinations.Count)
        {
            return;
        }
        var dest = _destinations[index];
        _destinations.RemoveAt(index);
        // If the picker belonged to the removed card, it is closed so no other card inherits it.
        if (ReferenceEquals(_pickerOpenForDest, dest))
        {
            _pickerOpenForDest = null;
        }
        _destinationErrors.Clear();
    }

    /// <summary>
    /// Builds a probe configuration from the unsaved form and asks a freshly created reader to test
    /// it, without saving anything.
    /// </summary>
    private async Task OnTestConnection()
    {
        _testResult = null;

        // Checked before ToRouteConfig so an unselected reader gets a clear message instead of an
        // exception.
        if (_dbForm.ReaderTypeValue < 0)
        {
            _testResult = new TestResult(false, "Pick a reader type first.");
            return;
        }

        _testing = true;
        try
        {
            var existing = ConfigSvc.LoadRouteConfig();
            // A conversion failure here lands in the catch below and is shown as an error result,
            // not as a step change.
            var probeConfig = _dbForm.ToRouteConfig(existing.Password);

            // Task.Run moves the blocking database call off the render thread. The using disposes
            // the reader after the single test call.
            _testResult = await Task.Run(() =>
            {
                using var reader = RadioDataPumpService.CreateReader(probeConfig);
                return reader.TestConnection();
            });
        }
        catch (Exception ex)
        {
            // The exception type name and message are shown inline beside the Test connection
            // button.
            _testResult = new TestResult(false, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            _testing = false;
        }
    }

    /// <summary>
    /// Probes one destination's URL and API key. The result is stored on that card's model so its
    /// component can show it.
    /// </summary>
    private async Task OnTestApiKey(int destIdx)
    {
        if (destIdx < 0 || destIdx >= _destinations.Count)
        {
            return;
        }
        var dest = _destinations[destIdx];

        if (string.IsNullOrWhiteSpace(dest.Destination))
        {
            dest.LastTestResult = new TestResult(false, "Enter a destination URL first.");
            return;
        }
        // A newly typed key wins over the stored one. If NewApiKey is empty and ExistingApiKey is
        // set, the stored key is tested; if both are empty, keyToProbe is "".
        var keyToProbe = !string.IsNullOrEmpty(dest.NewApiKey)
            ? dest.NewApiKey!
            : (dest.ExistingApiKey ?? "");
        if (string.IsNullOrEmpty(keyToProbe))
        {
            dest.LastTestResult = new TestResult(false, "Enter an API key to test.");
            return;
        }

        // The Testing flag is per card, so several cards can be tested at once without sharing a
        // flag.
        dest.Testing = true;
        dest.LastTestResult = null;
        try
        {
            // The async lambda makes Task.Run return a Task of TestResult that already completes
            // with the inner result. dest is held by reference, so a card removed mid-test still
            // gets the result on its detached model.
            dest.LastTestResult = await Task.Run(async () =>
            {
                var writer = new GundiV2DataWriter(dest.Destination, keyToProbe);
                return await writer.TestConnection();
            });
        }
        catch (Exception ex)
        {
            dest.LastTestResult = new TestResult(false, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            dest.Testing = false;
        }
    }

    /// <summary>
    /// Appends a blank alias row. It must get a GUID and name before step 3 validates, unless
    /// SendEverything is on.
    /// </summary>
    private void OnAddAlias(int destIdx)
    {
        if (destIdx < 0 || destIdx >= _destinations.Count)
        {
            return;
        }
        _destinations[destIdx].GroupAliases.Add(new GroupAliasFormModel());
        _destinationErrors.Clear();
    }

    /// <summary>
    /// Both indexes are checked, because either list may have shrunk since the callback was
    /// rendered.
    /// </summary>
    private void OnRemoveAlias(int destIdx, int aliasIdx)
    {
        if (destIdx < 0 || destIdx >= _destinations.Count)
        {
            return;
        }
        var aliases = _destinations[destIdx].GroupAliases;
        if (aliasIdx < 0 || aliasIdx >= aliases.Count)
        {
            return;
        }
        aliases.RemoveAt(aliasIdx);
        _destinationErrors.Clear();
    }

    /// <summary>
    /// The owner is set before the await, so the picker opens at once and shows the loading state
    /// while the fetch runs.
    /// </summary>
    private async Task OnOpenPicker(DestinationFormModel dest)
    {
        _pickerOpenForDest = dest;
        await EnsureAliasesFetched();
    }

    private void OnClosePicker()
    {
        // Only clears the owner. The fetched alias list stays cached for the next card that opens
        // the picker.
        _pickerOpenForDest = null;
    }

    /// <summary>
    /// Toggles a group on the card: it removes the first alias row whose Guid equals the picked
    /// group's guid, or otherwise appends a new row copied from it.
    /// </summary>
    private void OnTogglePickedAlias(int destIdx, GroupAlias avail)
    {
        if (destIdx < 0 || destIdx >= _destinations.Count)
        {
            return;
        }
        var dest = _destinations[destIdx];
        // Exact, case-sensitive string comparison, so a GUID typed by hand in different letter
        // case does not match the picked group.
        var existing = dest.GroupAliases.FirstOrDefault(a => a.Guid == avail.guid);
        if (existing != null)
        {
            dest.GroupAliases.Remove(existing);
        }
        else
        {
            dest.GroupAliases.Add(new GroupAliasFormModel { Guid = avail.guid, Alias = avail.alias });
        }
        _destinationErrors.Clear();
    }

    // Fetch the group reference list from the configured source DB so the
    // picker on each card has something to filter. Cached until the step
    // changes — the GUIDs don't change while step 3 is open and re-fetching
    // would feel like the list "reloads" on every card open.
    private async Task EnsureAliasesFetched()
    {
        // Once the list is loaded, opening further pickers reuses it until ClearTransientStepState
        // nulls it.
        if (_availableAliases != null)
        {
            return;
        }
        // A fetch already in flight will fill the shared list for every card, so a second request
        // returns at once.
        if (_fetchingAliases)
        {
            return;
        }
        if (_dbForm.ReaderTypeValue < 0)
        {
            _aliasFetchError = "Pick a reader type first (step 2).";
            return;
        }

        // Snapshot of the token. Any step change before the await finishes will make it differ
        // from _fetchGeneration.
        var generation = _fetchGeneration;
        _fetchingAliases = true;
        _aliasFetchError = null;

        try
        {
            var existing = ConfigSvc.LoadRouteConfig();
            // ToRouteConfig failures are caught below like database errors, so they produce the
            // generic message plus a log entry.
            var probeConfig = _dbForm.ToRouteConfig(existing.Password);

            var fetched = await Task.Run(() =>
            {
                using var reader = RadioDataPumpService.CreateReader(probeConfig);
                return reader.GetGroupAliases();
            });

            // Stale result if the operator stepped back / changed pages while
            // we were waiting on the DB. Drop it on the floor so we don't
            // clobber the next session's state.
            if (generation != _fetchGeneration)
            {
                return;
            }
            // An empty list counts as fetched too, so it is not re-queried until the step changes.
            _availableAliases = fetched;
        }
        catch (Exception ex)
        {
            // The warning is logged even for a stale fetch, so failures stay visible in the log
            // after the operator has left step 3.
            LogManager.GetCurrentClassLogger().Warn(ex, "Failed to fetch group aliases from source DB.");
            if (generation != _fetchGeneration)
            {
                return;
            }
            _aliasFetchError = "Could not fetch group aliases. Check the database settings on step 2 and the service log for details.";
            // Left null so the next picker open retries the fetch.
            _availableAliases = null;
        }
        finally
        {
            // A stale fetch leaves the flag to the fetch started after the step change.
            if (generation == _fetchGeneration) _fetchingAliases = false;
        }
    }

    /// <summary>
    /// Pure function over the models. It returns messages in card order, and each card's field
    /// checks come before its alias checks.
    /// </summary>
    private static List<string> ValidateDestinations(List<DestinationFormModel> dests)
    {
        var errors = new List<string>();
        for (var i = 0; i < dests.Count; i++)
        {
            var d = dests[i];
            // Heading the error line with a friendlier identifier than
            // "Destination #3" makes it obvious which card needs the fix.
            string label = string.IsNullOrWhiteSpace(d.ConnectionName)
                ? $"Destination #{i + 1}"
                : d.ConnectionName;

            if (string.IsNullOrWhiteSpace(d.ConnectionName))
            {
                errors.Add($"{label}: name is required.");
            }
            if (string.IsNullOrWhiteSpace(d.Destination))
            {
                errors.Add($"{label}: URL is required.");
            }
            // A card whose key is already stored passes without a new key. Only a card with no
            // stored key and a blank NewApiKey fails.
            if (!d.ApiKeySet && string.IsNullOrWhiteSpace(d.NewApiKey))
            {
                errors.Add($"{label}: API key is required.");
            }
            // Alias rows are only checked when the card forwards selected groups. With
            // SendEverything on, incomplete rows do not block Next.
            if (!d.SendEverything)
            {
                for (var j = 0; j < d.GroupAliases.Count; j++)
                {
                    var a = d.GroupAliases[j];
                    if (string.IsNullOrWhiteSpace(a.Guid))
                    {
                        errors.Add($"{label} alias #{j + 1}: GUID is required.");
                    }
                    if (string.IsNullOrWhiteSpace(a.Alias))
                    {
                        errors.Add($"{label} alias #{j + 1}: name is required.");
                    }
                }
                // Blank GUIDs are left out, since they are already reported above. Grouping is by
                // exact string, so two rows with "abc" give one message, while "abc" and "ABC"
                // give none.
                var duplicateGuids = d.GroupAliases
                    .Where(a => !string.IsNullOrWhiteSpace(a.Guid))
                    .GroupBy(a => a.Guid)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key);
                foreach (var guid in duplicateGuids)
                {
                    errors.Add($"{label}: GUID '{guid}' appears on more than one alias.");
                }
            }
        }
        return errors;
    }
}
