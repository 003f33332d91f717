namespace service;

/// <summary>
/// What the pump is doing, for the Status page. The pump reports here; every change raises
/// Changed, outside the lock, on the reporting thread.
/// </summary>
public class PumpStatus
{
    readonly object _lock = new();
    bool _isPaused, _isRunning;
    string? _lastError, _lastCursor;
    DateTime? _lastBatchAt;
    int _lastBatchCount;
    long _totalBatches, _totalRecords;

    public event Action? Changed;

    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public bool IsPaused { get { lock (_lock) return _isPaused; } }
    public bool IsRunning { get { lock (_lock) return _isRunning; } }
    public string? LastError { get { lock (_lock) return _lastError; } }
    public DateTime? LastBatchAt { get { lock (_lock) return _lastBatchAt; } }
    public int LastBatchCount { get { lock (_lock) return _lastBatchCount; } }
    public string? LastCursor { get { lock (_lock) return _lastCursor; } }
    public long TotalBatches { get { lock (_lock) return _totalBatches; } }
    public long TotalRecords { get { lock (_lock) return _totalRecords; } }

    public void TogglePause() => Update(() => _isPaused = !_isPaused);
    public void ClearError() => Update(() => _lastError = null);
    public void SetRunning(bool running) => Update(() => _isRunning = running);
    public void ReportError(string error) => Update(() => _lastError = error);

    public void ReportBatch(int count, string cursor) => Update(() =>
    {
        _lastBatchAt = DateTime.UtcNow;
        _lastBatchCount = count;
        _lastCursor = cursor;
        _totalBatches++;
        _totalRecords += count;
    });

    void Update(Action change)
    {
        lock (_lock) change();
        Changed?.Invoke();
    }
}
