using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using System.Linq.Expressions;
using System.Text.Json;
using service.Shared;

namespace service.Pages
{
    /// <summary>
    /// Top-level configuration page. Renders the database connection and
    /// pump tuning form, followed by one card per Gundi destination the
    /// pump writes to, each with its API key and group aliases.
    ///
    /// The form primitive classes, destination-card chrome,
    /// and alias picker styles live in MainLayout's global
    /// &lt;style&gt; block so the wizard step can render the same UI. This
    /// page only keeps config-specific rules: the side-by-side field row
    /// (Batch size + Interval, Conn + Command timeouts).
    /// </summary>
    [Route("/config")]
    public class Config : ComponentBase
    {
        [Inject] private PumpController Controller { get; set; } = null!;
        [Inject] private ConfigService ConfigSvc { get; set; } = null!;

        // DB & pump form model. Held separately from the destinations list
        // because the page dedicates a single form card
        // to those fields while destinations get N stacked cards.
        private DbFormModel _form = new();

        // Destination list, one per card. A fresh install starts empty so
        // the admin has to make an explicit choice rather than inheriting
        // a useless localhost placeholder that would just fail at pump
        // time with a connection error in the logs.
        private List<DestinationFormModel> _destinations = new();

        // Cross-form message strings. Kept at the page level (not per-form)
        // because saving rewrites the whole file in one shot; per-form
        // messages would imply per-form writes that don't exist.
        private string? _savedMessage;
        private bool _passwordSet;

        // Database-connection test button state at page level (not per-
        // destination — it probes the DB the pump reads from, not a Gundi
        // endpoint).
        private bool _testing;
        private TestResult? _testResult;

        // Per-destination validation errors collected at save time. Kept
        // separate from the model so a half-typed alias doesn't keep an
        // "error" message lit while the admin is still mid-form.
        private List<string> _destinationErrors = new();

        // Alias picker state. The picker is page-level (one open at a
        // time) and references a specific destination model rather than
        // an index.
        private List<GroupAlias>? _availableAliases;
        private string? _aliasFetchError;
        private DestinationFormModel? _pickerOpenForDest;

        // Generation counter for the alias fetch. Bumped whenever the
        // alias cache is invalidated (fresh picker open, save). Any fetch
        // that wakes to find its captured generation no longer matches
        // discards its result — without this, a save mid-flight could see
        // its result committed back into the cache under freshly-reloaded
        // credentials.
        private int _fetchGeneration;

        // Non-null while a fetch is running, so concurrent callers of
        // EnsureAliasesFetched await the SAME task instead of spawning a
        // duplicate request against the same backend.
        private Task? _inFlightFetch;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // Sequence numbers are fixed literals per source position. Renumbering or reusing them
            // for different content would make the renderer diff unrelated frames against each
            // other.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddMarkupContent(2, "Configuration — Gundi Radio Service")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            // Database connection card
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card");
            builder.AddMarkupContent(6, "<h2>Database connection</h2>\r\n    ");
            builder.OpenComponent<EditForm>(7);
            builder.AddComponentParameter(8, "Model", _form);
            builder.AddComponentParameter(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnSave));
            builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(11);
                form.CloseComponent();
                form.AddMarkupContent(12, "\r\n\r\n        ");

                // Reader type
                form.OpenElement(13, "div");
                form.AddAttribute(14, "class", "field");
                form.AddMarkupContent(15, "<label>Reader type</label>\r\n            ");
                form.OpenComponent<InputSelect<int>>(16);
                form.AddComponentParameter(17, "class", "input");
                form.AddComponentParameter(18, "Value", _form.ReaderTypeValue);
                form.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _form.ReaderTypeValue = value));
                form.AddComponentParameter(20, "ValueExpression", (Expression<Func<int>>)(() => _form.ReaderTypeValue));
                form.AddComponentParameter(21, "ChildContent", (RenderFragment)(options =>
                {
                    // The placeholder's value -1 is the sentinel that OnTestConnection and
                    // EnsureAliasesFetched reject through their ReaderTypeValue < 0 checks. Keep
                    // the two in step if the sentinel changes.
                    options.AddMarkupContent(22, "<option value=\"-1\">— select —</option>");
                    foreach (SupportedReader reader in RadioDataPumpService.supportedReaders)
                    {
                        options.OpenElement(23, "option");
                        options.AddAttribute(24, "value", (int)reader.Type);
                        options.AddContent(25, reader.Name);
                        options.CloseElement();
                    }
                }));
                form.CloseComponent();
                form.AddMarkupContent(26, "\r\n            ");
                form.OpenComponent<ValidationMessage<int>>(27);
                form.AddComponentParameter(28, "For", (Expression<Func<int>>)(() => _form.ReaderTypeValue));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(29, "\r\n\r\n        ");

                // Hostname
                form.OpenElement(30, "div");
                form.AddAttribute(31, "class", "field");
                form.AddMarkupContent(32, "<label>Hostname</label>\r\n            ");
                form.OpenComponent<InputText>(33);
                form.AddComponentParameter(34, "class", "input");
                form.AddComponentParameter(35, "placeholder", "localhost");
                form.AddComponentParameter(36, "Value", _form.Hostname);
                form.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.Hostname = value));
                form.AddComponentParameter(38, "ValueExpression", (Expression<Func<string>>)(() => _form.Hostname));
                form.CloseComponent();
                form.AddMarkupContent(39, "\r\n            ");
                form.OpenComponent<ValidationMessage<string>>(40);
                form.AddComponentParameter(41, "For", (Expression<Func<string>>)(() => _form.Hostname));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(42, "\r\n\r\n        ");

                // Database name
                form.OpenElement(43, "div");
                form.AddAttribute(44, "class", "field");
                form.AddMarkupContent(45, "<label>Database name</label>\r\n            ");
                form.OpenComponent<InputText>(46);
                form.AddComponentParameter(47, "class", "input");
                form.AddComponentParameter(48, "Value", _form.DatabaseName);
                form.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.DatabaseName = value));
                form.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => _form.DatabaseName));
                form.CloseComponent();
                form.AddMarkupContent(51, "\r\n            ");
                form.OpenComponent<ValidationMessage<string>>(52);
                form.AddComponentParameter(53, "For", (Expression<Func<string>>)(() => _form.DatabaseName));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(54, "\r\n\r\n        ");

                // Username
                form.OpenElement(55, "div");
                form.AddAttribute(56, "class", "field");
                form.AddMarkupContent(57, "<label>Username</label>\r\n            ");
                form.OpenComponent<InputText>(58);
                form.AddComponentParameter(59, "class", "input");
                form.AddComponentParameter(60, "Value", _form.Username);
                form.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.Username = value));
                form.AddComponentParameter(62, "ValueExpression", (Expression<Func<string>>)(() => _form.Username));
                form.CloseComponent();
                form.AddMarkupContent(63, "\r\n            ");
                form.OpenComponent<ValidationMessage<string>>(64);
                form.AddComponentParameter(65, "For", (Expression<Func<string>>)(() => _form.Username));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(66, "\r\n\r\n        ");

                // Password
                form.OpenElement(67, "div");
                form.AddAttribute(68, "class", "field");
                form.AddMarkupContent(69, "<label>Password</label>\r\n            ");
                form.OpenComponent<InputText>(70);
                form.AddComponentParameter(71, "class", "input");
                form.AddComponentParameter(72, "type", "password");
                // A password is never echoed back into the box. The placeholder only signals that
                // one is stored, and a blank value on save keeps it.
                form.AddComponentParameter(73, "placeholder", _passwordSet ? "(unchanged)" : "");
                form.AddComponentParameter(74, "Value", _form.NewPassword);
                form.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.NewPassword = value));
                form.AddComponentParameter(76, "ValueExpression", (Expression<Func<string>>)(() => _form.NewPassword));
                form.CloseComponent();
                form.AddMarkupContent(77, "\r\n            ");
                form.AddMarkupContent(78, "<small class=\"hint\">Leave blank to keep the existing password.</small>");
                form.CloseElement();
                form.AddMarkupContent(79, "\r\n\r\n        ");

                // Schema
                form.OpenElement(80, "div");
                form.AddAttribute(81, "class", "field");
                form.AddMarkupContent(82, "<label>Schema <small class=\"hint\">(PostgreSQL readers only)</small></label>\r\n            ");
                form.OpenComponent<InputText>(83);
                form.AddComponentParameter(84, "class", "input");
                form.AddComponentParameter(85, "placeholder", "public");
                form.AddComponentParameter(86, "Value", _form.DatabaseSchema);
                form.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.DatabaseSchema = value));
                form.AddComponentParameter(88, "ValueExpression", (Expression<Func<string>>)(() => _form.DatabaseSchema));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(89, "\r\n\r\n        ");
                form.AddMarkupContent(90, "<h3 class=\"section-divider\">Pump tuning</h3>\r\n\r\n        ");

                // Batch size + Interval
                form.OpenElement(91, "div");
                form.AddAttribute(92, "class", "field-row");
                form.OpenElement(93, "div");
                form.AddAttribute(94, "class", "field");
                form.AddMarkupContent(95, "<label>Batch size</label>\r\n                ");
                form.OpenComponent<InputNumber<int>>(96);
                form.AddComponentParameter(97, "class", "input");
                form.AddComponentParameter(98, "Value", _form.BatchSize);
                form.AddComponentParameter(99, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _form.BatchSize = value));
                form.AddComponentParameter(100, "ValueExpression", (Expression<Func<int>>)(() => _form.BatchSize));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(101, "\r\n            ");
                form.OpenElement(102, "div");
                form.AddAttribute(103, "class", "field");
                form.AddMarkupContent(104, "<label>Interval (ms)</label>\r\n                ");
                form.OpenComponent<InputText>(105);
                form.AddComponentParameter(106, "class", "input");
                form.AddComponentParameter(107, "Value", _form.IntervalMs);
                form.AddComponentParameter(108, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _form.IntervalMs = value));
                form.AddComponentParameter(109, "ValueExpression", (Expression<Func<string>>)(() => _form.IntervalMs));
                form.CloseComponent();
                form.CloseElement();
                form.CloseElement();
                form.AddMarkupContent(110, "\r\n\r\n        ");

                // Connection + Command timeouts
                form.OpenElement(111, "div");
                form.AddAttribute(112, "class", "field-row");
                form.OpenElement(113, "div");
                form.AddAttribute(114, "class", "field");
                form.AddMarkupContent(115, "<label>Connection timeout (s)</label>\r\n                ");
                form.OpenComponent<InputNumber<int>>(116);
                form.AddComponentParameter(117, "class", "input");
                form.AddComponentParameter(118, "Value", _form.ConnectionTimeoutSeconds);
                form.AddComponentParameter(119, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _form.ConnectionTimeoutSeconds = value));
                form.AddComponentParameter(120, "ValueExpression", (Expression<Func<int>>)(() => _form.ConnectionTimeoutSeconds));
                form.CloseComponent();
                form.CloseElement();
                form.AddMarkupContent(121, "\r\n            ");
                form.OpenElement(122, "div");
                form.AddAttribute(123, "class", "field");
                form.AddMarkupContent(124, "<label>Command timeout (s)</label>\r\n                ");
                form.OpenComponent<InputNumber<int>>(125);
                form.AddComponentParameter(126, "class", "input");
                form.AddComponentParameter(127, "Value", _form.CommandTimeoutSeconds);
                form.AddComponentParameter(128, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _form.CommandTimeoutSeconds = value));
                form.AddComponentParameter(129, "ValueExpression", (Expression<Func<int>>)(() => _form.CommandTimeoutSeconds));
                form.CloseComponent();
                form.CloseElement();
                form.CloseElement();
                form.AddMarkupContent(130, "\r\n\r\n        ");

                // Buttons and status messages
                form.OpenElement(131, "div");
                form.AddAttribute(132, "style", "margin-top: 1.5rem; display: flex; gap: 0.75rem; align-items: center; flex-wrap: wrap;");
                form.OpenElement(133, "button");
                form.AddAttribute(134, "type", "button");
                form.AddAttribute(135, "class", "secondary");
                // type="button" stops this click from submitting the EditForm. The test must not
                // trigger validation or OnSave.
                form.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTestConnection));
                form.AddAttribute(137, "disabled", _testing);
                form.AddContent(138, _testing ? "Testing…" : "Test connection");
                form.CloseElement();
                form.AddMarkupContent(139, "\r\n            ");
                // Submitting runs the DataAnnotations validator first. OnSave is reached only
                // through OnValidSubmit, so destination checks run only once the database fields
                // pass.
                form.AddMarkupContent(140, "<button type=\"submit\">Save</button>");
                if (_savedMessage != null)
                {
                    form.OpenElement(141, "span");
                    form.AddAttribute(142, "class", "saved-msg");
                    form.AddContent(143, _savedMessage);
                    form.CloseElement();
                }
                if (_testResult != null)
                {
                    form.OpenElement(144, "span");
                    form.AddAttribute(145, "class", _testResult.Success ? "saved-msg" : "error-msg");
                    form.AddContent(146, _testResult.Success ? "✓" : "✗");
                    form.AddContent(147, " ");
                    form.AddContent(148, _testResult.Message);
                    form.CloseElement();
                }
                form.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n\r\n");

            // Destinations card
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "card");
            builder.AddMarkupContent(152, "<h2>Gundi destinations</h2>");
            if (_destinations.Count == 0)
            {
                builder.AddMarkupContent(153, "<p style=\"color: #888; font-style: italic;\">\r\n            No destinations configured. Click \"Add destination\" to add one.\r\n        </p>");
            }
            else
            {
                for (int i = 0; i < _destinations.Count; i++)
                {
                    // The loop variable is copied so each callback captures its own index. The
                    // index is looked up again at click time. The bounds checks in each handler
                    // turn a click that arrives after the list shrank into a no-op.
                    int idx = i;
                    var dest = _destinations[idx];
                    // All cards share sequence number 154 because the sequence identifies the
                    // source position, not the item. The SetKey call below is what tells the
                    // renderer the siblings apart.
                    builder.OpenComponent<DestinationCard>(154);
                    builder.AddComponentParameter(155, "Dest", dest);
                    // Reference equality marks exactly one card as open. Two distinct models with
                    // identical contents still count as different cards.
                    builder.AddComponentParameter(156, "PickerOpen", ReferenceEquals(_pickerOpenForDest, dest));
                    // The fetching indicator is derived from the in-flight slot, not kept as a
                    // separate flag. It stays accurate as long as every fetch path clears the slot
                    // in finally.
                    builder.AddComponentParameter(157, "FetchingAliases", _inFlightFetch != null);
                    builder.AddComponentParameter(158, "AliasFetchError", _aliasFetchError);
                    builder.AddComponentParameter(159, "AvailableAliases", _availableAliases);
                    builder.AddComponentParameter(160, "OnRemove", EventCallback.Factory.Create(this, () => OnRemoveDestination(idx)));
                    builder.AddComponentParameter(161, "OnTestApiKey", EventCallback.Factory.Create(this, () => OnTestApiKey(idx)));
                    builder.AddComponentParameter(162, "OnAddAlias", EventCallback.Factory.Create(this, () => OnAddAlias(idx)));
                    builder.AddComponentParameter(163, "OnRemoveAlias", EventCallback.Factory.Create<int>(this, aliasIdx => OnRemoveAlias(idx, aliasIdx)));
                    // The picker callback captures the model itself, not the index. This matches
                    // how _pickerOpenForDest is tracked, so reordering or removal cannot point the
                    // picker at a different card.
                    builder.AddComponentParameter(164, "OnOpenPicker", EventCallback.Factory.Create(this, () => OnOpenPicker(dest)));
                    builder.AddComponentParameter(165, "OnClosePicker", EventCallback.Factory.Create(this, OnClosePicker));
                    builder.AddComponentParameter(166, "OnTogglePickedAlias", EventCallback.Factory.Create<GroupAlias>(this, avail => OnTogglePickedAlias(idx, avail)));
                    // The card is keyed by model reference, not by position. After a removal the
                    // remaining cards keep their component instances and any local UI state,
                    // instead of shifting onto their neighbours' data.
                    builder.SetKey(dest);
                    builder.CloseComponent();
                }
            }
            builder.OpenElement(167, "button");
            builder.AddAttribute(168, "type", "button");
            builder.AddAttribute(169, "class", "secondary");
            builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddDestination));
            builder.AddAttribute(171, "style", "margin-top: 0.75rem;");
            builder.AddMarkupContent(172, "\r\n        + Add destination\r\n    ");
            builder.CloseElement();
            if (_destinationErrors.Count > 0)
            {
                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "error-list");
                foreach (var e in _destinationErrors)
                {
                    builder.OpenElement(175, "div");
                    builder.AddAttribute(176, "class", "error-msg");
                    builder.AddContent(177, e);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n\r\n");
            builder.AddMarkupContent(179, "<style>\r\n    /* Config-page-specific. Form primitives, destination-card, and\r\n       alias picker styles all live in MainLayout's global block\r\n       since they're shared with the wizard. */\r\n    .field-row { display: flex; gap: 1rem; }\r\n    .field-row .field { flex: 1; }\r\n</style>");
        }

        protected override void OnInitialized()
        {
            var config = ConfigSvc.LoadRouteConfig();
            _form = DbFormModel.From(config);
            // Only the presence of a saved password is kept on the page. The value itself stays in
            // the file and is re-read at every save or probe.
            _passwordSet = !string.IsNullOrEmpty(config.Password);
            // A file with no gundiConnections entry loads as an empty list, which renders the "No
            // destinations configured" message instead of failing.
            _destinations = (config.gundiConnections ?? new List<GundiConnection>())
                .Select(DestinationFormModel.From)
                .ToList();
            // Intentionally do NOT populate _availableAliases here. The
            // cached list is matched against the CURRENT _form credentials
            // at toggle-pick time; loading a list at page open with
            // whatever's in the file would feed cross-host GUIDs into the
            // picker if the admin changes the host before saving. Lazy-
            // loads on the first picker open with the form's
            // in-memory values. The one-time roundtrip is the right trade
            // for credential safety.
        }

        // ----------------------------------------------------------------
        // Destination-list mutations (called by the destination card child)
        // ----------------------------------------------------------------

        private void OnAddDestination()
        {
            // Brand-new entries start with an empty name and URL so the
            // admin sees the required markers and the save-time validator
            // doesn't immediately reject the default. Empty Destination
            // instead of a localhost placeholder: a placeholder pointed at
            // a non-existent local Gundi would just fail every pump run
            // with a connection error if the admin forgot to fill it in.
            _destinations.Add(new DestinationFormModel());
            // Any list change clears the save-time errors and the saved banner. Both describe a
            // state that no longer exists, and errors only come back on the next save.
            _destinationErrors.Clear();
            _savedMessage = null;
        }

        private void OnRemoveDestination(int index)
        {
            // Out-of-range indexes are ignored silently. They can come from a callback built in an
            // earlier render before the list shrank.
            if (index < 0 || index >= _destinations.Count) return;
            var removed = _destinations[index];
            _destinations.RemoveAt(index);
            // Close the picker if it was rooted at the removed card.
            if (ReferenceEquals(_pickerOpenForDest, removed)) _pickerOpenForDest = null;
            _destinationErrors.Clear();
            _savedMessage = null;
        }

        private void OnAddAlias(int destIdx)
        {
            if (destIdx < 0 || destIdx >= _destinations.Count) return;
            _destinations[destIdx].GroupAliases.Add(new GroupAliasFormModel());
            _destinationErrors.Clear();
            _savedMessage = null;
        }

        private void OnRemoveAlias(int destIdx, int aliasIdx)
        {
            if (destIdx < 0 || destIdx >= _destinations.Count) return;
            var aliases = _destinations[destIdx].GroupAliases;
            if (aliasIdx < 0 || aliasIdx >= aliases.Count) return;
            aliases.RemoveAt(aliasIdx);
            _destinationErrors.Clear();
            _savedMessage = null;
        }

        // ----------------------------------------------------------------
        // Per-card API key test
        // ----------------------------------------------------------------

        private async Task OnTestApiKey(int destIdx)
        {
            if (destIdx < 0 || destIdx >= _destinations.Count) return;
            var dest = _destinations[destIdx];
            // Both the URL and the key are checked before Testing is set, so these early returns
            // never leave the card stuck in the testing state.
            if (string.IsNullOrWhiteSpace(dest.Destination))
            {
                dest.LastTestResult = new TestResult(false, "Enter a destination URL first.");
                return;
            }

            // Resolution order: explicit text in the box wins. Otherwise
            // fall back to the on-disk credential. The card's placeholder
            // copy describes this behaviour to the admin; here we just
            // implement it.
            string keyToProbe = !string.IsNullOrEmpty(dest.NewApiKey)
                                ? dest.NewApiKey
                                : (dest.ExistingApiKey ?? "");
            if (string.IsNullOrEmpty(keyToProbe))
            {
                dest.LastTestResult = new TestResult(false, "Enter an API key to test.");
                return;
            }

            dest.Testing = true;
            // The old result is cleared before the await, so a slow probe never shows the previous
            // outcome next to a running spinner.
            dest.LastTestResult = null;
            _savedMessage = null;

            try
            {
                // keyToProbe and dest.Destination are captured for the worker. Edits made to the
                // card during the test do not change which endpoint or key is probed.
                dest.LastTestResult = await Task.Run(async () =>
                {
                    var writer = new GundiV2DataWriter(dest.Destination, keyToProbe, 5);
                    return await writer.TestConnection();
                });
            }
            catch (Exception ex)
            {
                // The exception type name is prefixed so timeouts and DNS or TLS failures remain
                // distinguishable when the message text is vague.
                dest.LastTestResult = new TestResult(false, $"{ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // This resets in finally, so a thrown probe still re-enables the card's test
                // button.
                dest.Testing = false;
            }
        }

        // ----------------------------------------------------------------
        // Group picker
        // ----------------------------------------------------------------

        private async Task OnOpenPicker(DestinationFormModel dest)
        {
            // Opening the picker from the closed state drops the cache so
            // the list is re-fetched against the credentials currently in
            // the form. Switching cards while the picker is already open
            // keeps the cached list: the aliases come from the database
            // reader, not from the destination.
            if (_pickerOpenForDest == null) InvalidateAliasCache();
            // The open card is set before awaiting, so the card re-renders as open with the
            // fetching indicator while the list loads.
            _pickerOpenForDest = dest;
            await EnsureAliasesFetched();
        }

        private void InvalidateAliasCache()
        {
            _availableAliases = null;
            _aliasFetchError = null;
            // Bump so any fetch that was in flight when the cache was
            // dropped won't see its captured generation match when it
            // wakes and will discard its (now stale-credential) result.
            _fetchGeneration++;
            // _inFlightFetch is intentionally NOT cancelled — the next
            // EnsureAliasesFetched call's "await in-flight first" loop
            // awaits the previous task, observes that _availableAliases
            // is still null, and falls into the fresh-fetch path.
        }

        private void OnClosePicker()
        {
            // Closing neither cancels a running fetch nor clears the cache. The next open from the
            // closed state invalidates anyway, so the kept list is never shown again.
            _pickerOpenForDest = null;
        }

        private void OnTogglePickedAlias(int destIdx, GroupAlias avail)
        {
            if (destIdx < 0 || destIdx >= _destinations.Count) return;
            var dest = _destinations[destIdx];
            // Toggling matches on GUID with ordinal, case-sensitive string equality. Clicking an
            // alias already on the card removes it, and clicking any other adds a copy of its guid
            // and alias. A hand-typed GUID that differs only in case counts as a separate entry.
            var existing = dest.GroupAliases.FirstOrDefault(a => a.Guid == avail.guid);
            if (existing != null)
            {
                dest.GroupAliases.Remove(existing);
            }
            else
            {
                dest.GroupAliases.Add(new GroupAliasFormModel
                {
                    Guid  = avail.guid,
                    Alias = avail.alias,
                });
            }
            _destinationErrors.Clear();
            _savedMessage = null;
        }

        private async Task EnsureAliasesFetched()
        {
            // If a previous fetch is still running, await it first rather
            // than starting a second request. After awaiting, re-check:
            // if the just-finished fetch was discarded as stale, the
            // cache is still empty and we fetch fresh.
            while (true)
            {
                if (_availableAliases != null) return; // cache hit
                // _inFlightFetch is read into a local so the await targets the task seen at this
                // moment. The field may be cleared or replaced while this method is suspended.
                var pending = _inFlightFetch;
                if (pending == null) break; // nothing in flight; start a new one
                // This awaits the shared task and not a copy of its result. Its exceptions are
                // swallowed because that fetch's own catch block already recorded or discarded
                // them. The waiter only cares whether the cache is now filled.
                try { await pending; }
                catch { /* swallow; fresh-fetch branch below records the error */ }
                // Yield once more so any continuation that landed while
                // the previous task awaited has a chance to flush before
                // our re-check reads _availableAliases.
                await Task.Yield();
            }

            // This check runs after the wait loop, so a reader type cleared while another fetch
            // was running is still caught. The error is set without a generation check because no
            // request is issued.
            if (_form.ReaderTypeValue < 0)
            {
                _aliasFetchError = "Pick a reader type first.";
                return;
            }

            // Capture the generation we're fetching for. If the cache is
            // invalidated while the request is in-flight, the awaited
            // fetch will discard its result when it wakes.
            int generation = _fetchGeneration;

            // Build a probe RouteConfiguration from the form's in-memory
            // values so the alias fetch reflects what the admin has typed
            // but not yet saved. Without this, freshly-entered
            // credentials would fail until the admin saved first. Pulled
            // off the loaded config so the file's app-level password is
            // still respected when the password textbox is empty (per the
            // "leave blank to keep existing" rule).
            // The password resolves through the loaded file. A blank NewPassword therefore probes
            // with the saved password, and typed host, user and database values are used as-is.
            // An unreadable file or an out-of-range field is shown as the fetch error. No request
            // is issued, so no generation check is needed.
            RouteConfiguration probeConfig;
            try
            {
                var loaded = ConfigSvc.LoadRouteConfig();
                probeConfig = _form.ToRouteConfig(loaded.Password);
            }
            catch (Exception ex)
            {
                _aliasFetchError = $"{ex.GetType().Name}: {ex.Message}";
                return;
            }
            _aliasFetchError = null;
            // The reader is created and disposed inside the worker thread. Its connection work and
            // GetGroupAliases stay off the circuit's render thread, and `using` disposes the
            // reader even when GetGroupAliases throws.
            var task = Task.Run(() =>
            {
                using var reader = RadioDataPumpService.CreateReader(probeConfig);
                return reader.GetGroupAliases();
            });
            // The task is published only after it has started. Anyone entering
            // EnsureAliasesFetched from here on joins this request through the wait loop at the
            // top.
            _inFlightFetch = task;
            try
            {
                var list = await task;
                // A mismatch means InvalidateAliasCache ran while the reader was working, because
                // the picker was reopened or a save happened. The list was fetched with
                // credentials that no longer apply, so it is dropped without touching the cache.
                if (generation != _fetchGeneration) return;
                _availableAliases = list;
            }
            catch (Exception ex)
            {
                // The same generation rule applies to failures, so a stale error never overwrites
                // the state of a newer fetch.
                if (generation != _fetchGeneration) return;
                _aliasFetchError = $"{ex.GetType().Name}: {ex.Message}";
                _availableAliases = null;
            }
            finally
            {
                // Only the fetch that owns the slot clears it. Otherwise a stale fetch finishing
                // late would null out a newer in-flight task, and callers would start a duplicate
                // request.
                if (ReferenceEquals(_inFlightFetch, task)) _inFlightFetch = null;
            }
        }

        // ----------------------------------------------------------------
        // Save & test
        // ----------------------------------------------------------------

        private void OnSave()
        {
            // Validation runs before the file is read or written. Any error leaves both the file
            // and the running pump untouched.
            _destinationErrors = ValidateDestinations(_destinations);
            if (_destinationErrors.Count > 0)
            {
                _savedMessage = null;
                return;
            }

            RouteConfiguration newConfig;
            try
            {
                var loaded = ConfigSvc.LoadRouteConfig();
                // The saved password is passed in so that a blank NewPassword keeps it. A typed
                // value replaces it.
                newConfig = _form.ToRouteConfig(loaded.Password);
            }
            catch (Exception ex)
            {
                // An out-of-range field or an unreadable config file lands
                // here. Surface the exception text rather than letting it
                // bubble and tear down the render tree.
                _destinationErrors = new List<string> { ex.Message };
                _savedMessage      = null;
                return;
            }

            // The whole destination list is replaced, not merged. A card removed on the page
            // disappears from the file.
            newConfig.gundiConnections = _destinations
                .Select(d => d.ToConnection())
                .ToList();

            // The file is written before the reload request, so the pump picks up the new settings
            // and not the previous ones.
            ConfigSvc.SaveRouteConfig(newConfig);
            Controller.RequestReload();

            // Promote per-card in-memory ApiKey entries to ExistingApiKey
            // and clear LastTestResult. We don't touch Testing — if a
            // test is still running the flag wakes up naturally.
            foreach (var d in _destinations) d.AcceptApiKey();

            // Save can change reader type / hostname / etc. — the alias
            // cache may now reference a host the pump isn't even
            // connected to. Drop it so the next picker-open re-fetches
            // against the new credentials.
            InvalidateAliasCache();

            // This comes from the written config, not the form, so the "(unchanged)" placeholder
            // reflects what is actually on disk.
            _passwordSet        = !string.IsNullOrEmpty(newConfig.Password);
            // The box is cleared so the next save, with nothing typed, keeps the password just
            // written instead of resending it.
            _form.NewPassword   = "";
            // A connection result from before the save may describe different settings, so it is
            // dropped.
            _testResult         = null;
            _savedMessage       = "Saved. Pump reloading with the new settings.";
        }

        /// <summary>
        /// Returns one human-readable message per validation problem;
        /// empty list = OK to save. Kept here (not on the model) so the
        /// model stays a simple data carrier and so the wording can match
        /// the page's other error messages.
        /// </summary>
        private static List<string> ValidateDestinations(List<DestinationFormModel> dests)
        {
            var errors = new List<string>();
            for (int i = 0; i < dests.Count; i++)
            {
                var d = dests[i];
                // Use the configured name in error messages when one is
                // present; "Destination #2" is the indexed fallback so a
                // brand-new untouched card is still identifiable.
                string label = string.IsNullOrWhiteSpace(d.ConnectionName) ? $"Destination #{i + 1}" : d.ConnectionName;

                if (string.IsNullOrWhiteSpace(d.ConnectionName))
                    errors.Add($"{label}: name is required.");
                if (string.IsNullOrWhiteSpace(d.Destination))
                    errors.Add($"{label}: URL is required.");
                // A key already stored satisfies the requirement, so an existing card can be saved
                // without retyping its key.
                if (!d.ApiKeySet && string.IsNullOrWhiteSpace(d.NewApiKey))
                    errors.Add($"{label}: API key is required.");

                // Aliases on a send-everything destination are neither checked nor dropped here.
                // They are still written with the rest of the card.
                if (!d.SendEverything)
                {
                    for (int j = 0; j < d.GroupAliases.Count; j++)
                    {
                        var a = d.GroupAliases[j];
                        if (string.IsNullOrWhiteSpace(a.Guid))
                            errors.Add($"{label} alias #{j + 1}: GUID is required.");
                        if (string.IsNullOrWhiteSpace(a.Alias))
                            errors.Add($"{label} alias #{j + 1}: name is required.");
                    }

                    // Duplicate-GUID check, scoped to one destination.
                    // Different destinations are free to map the same
                    // GUID to different aliases.
                    var dupGuids = d.GroupAliases
                        .Where(a => !string.IsNullOrWhiteSpace(a.Guid))
                        .GroupBy(a => a.Guid)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Key);
                    // One message is produced per duplicated GUID, however many times it repeats.
                    // Example: three aliases sharing "x" give a single error.
                    foreach (var dup in dupGuids)
                        errors.Add($"{label}: GUID '{dup}' appears on more than one alias.");
                }
            }
            return errors;
        }

        private async Task OnTestConnection()
        {
            _savedMessage = null;
            // Both banners are cleared at the start so an old save message or test result never
            // sits next to a new attempt.
            _testResult   = null;

            // The placeholder option leaves -1 in ReaderTypeValue; report
            // that directly instead of trying to build a reader for it.
            if (_form.ReaderTypeValue < 0)
            {
                _testResult = new TestResult(false, "Pick a reader type first.");
                return;
            }

            _testing = true;
            try
            {
                // The file is loaded inside the try, so a read failure is shown as a failed test
                // instead of escaping the handler.
                var loaded = ConfigSvc.LoadRouteConfig();
                // Resolve the password through ToRouteConfig so the "leave
                // blank to keep existing" rule applies in this test too;
                // otherwise CreateReader would try to authenticate with an
                // empty password and the test would fail despite the saved
                // config being fine.
                RouteConfiguration probeConfig = _form.ToRouteConfig(loaded.Password);
                // The reader is built and probed on a worker thread. A slow or hanging connection
                // attempt therefore does not block the page's render thread.
                _testResult = await Task.Run(() =>
                {
                    using var reader = RadioDataPumpService.CreateReader(probeConfig);
                    return reader.TestConnection();
                });
            }
            catch (Exception ex)
            {
                _testResult = new TestResult(false, $"{ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // This resets in finally so the button becomes usable again after any outcome.
                _testing = false;
            }
        }
    }
}
