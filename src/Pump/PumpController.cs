namespace service;

/// <summary>Lets the pages tell the running pump to drop its settings and load the saved file again.</summary>
public class PumpController
{
    readonly SemaphoreSlim _reload = new(0, 1);

    public void RequestReload()
    {
        // One pending request is enough: the pump reads the newest file when it wakes.
        if (_reload.CurrentCount == 0)
        {
            try { _reload.Release(); } catch (SemaphoreFullException) { }
        }
    }

    /// <summary>Waits up to <paramref name="timeout"/>; true when a reload was requested meanwhile.</summary>
    internal Task<bool> WaitForReloadAsync(TimeSpan timeout, CancellationToken ct) => _reload.WaitAsync(timeout, ct);
}
