/*
 * Blazor page at the root route that shows pump status and re-renders on each pump Changed event
 * and once a second from a timer. Every refresh reloads the route config to flag an unconfigured
 * state. Dispose unhooks the event and stops the timer.
 */
using Microsoft.AspNetCore.Components;

namespace service.Pages
{
    [Route("/")]
    public partial class Status : ComponentBase, IDisposable
    {
        [Inject] ConfigService ConfigSvc { get; set; } = null!;
        [Inject] PumpStatus Pump { get; set; } = null!;
        Timer? _ticker;
        bool _unconfigured;
        protected override void OnInitialized()
        {
            RefreshUnconfigured();
            Pump.Changed += OnStatusChanged;
            // The timer callback runs off the render thread, which is why OnStatusChanged goes
            // through InvokeAsync; ticking each second also keeps the Ago text current.
            _ticker = new Timer(_ => OnStatusChanged(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        void RefreshUnconfigured()
        {
            var rc = ConfigSvc.LoadRouteConfig();
            // A null connection list counts as zero connections.
            _unconfigured = rc.DatabaseType == null || (rc.gundiConnections?.Count ?? 0) == 0;
        }

        void OnStatusChanged()
        {
            InvokeAsync(() =>
            {
                RefreshUnconfigured();
                StateHasChanged();
            });
        }

        void OnTogglePause() => Pump.TogglePause();
        void OnDismissError() => Pump.ClearError();

        string FormatTimestamp(DateTime utc) =>
            utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

        string Ago(DateTime utc)
        {
            var delta = DateTime.UtcNow - utc;
            // The casts truncate: 90 seconds falls through to "1m ago".
            if (delta.TotalSeconds < 60) return $"{(int)delta.TotalSeconds}s ago";
            if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
            if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
            return $"{(int)delta.TotalDays}d ago";
        }

        public void Dispose()
        {
            // Without unsubscribing, the pump would keep calling into this disposed component.
            Pump.Changed -= OnStatusChanged;
            _ticker?.Dispose();
        }
    }
}
