using System.Diagnostics;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Counts the bytes of one phase and reports them, at most once per interval (a new phase and a
/// failure always report). Safe to call from the parallel downloads.
/// </summary>
internal sealed class ProgressTracker(IProgress<UpdateProgress>? progress, TimeSpan interval)
{
    private readonly Lock _lock = new();
    private readonly Stopwatch _phaseClock = new();
    private UpdatePhase _phase;
    private string _message = "";
    private long _done;
    private long _total;
    private TimeSpan _lastReport;

    public void Start(UpdatePhase phase, long total, string message = "", long done = 0)
    {
        using (_lock.EnterScope())
        {
            (_phase, _total, _message, _done) = (phase, total, message, done);
            _phaseClock.Restart();
            Report(null);
        }
    }

    public void Add(long bytes, string file)
    {
        using (_lock.EnterScope())
        {
            _done += bytes;
            if (_phaseClock.Elapsed - _lastReport >= interval)
                Report(file);
        }
    }

    /// <summary>More to do in this phase than it started with.</summary>
    public void GrowTotal(long bytes)
    {
        using (_lock.EnterScope())
            _total += bytes;
    }

    public void Fail(string message)
    {
        using (_lock.EnterScope())
        {
            (_phase, _message) = (UpdatePhase.Failed, message);
            Report(null);
        }
    }

    private void Report(string? file)
    {
        _lastReport = _phaseClock.Elapsed;
        // An estimate needs a second of the phase and some bytes done: remaining at the rate so far.
        TimeSpan? remaining = _lastReport.TotalSeconds >= 1 && _done > 0 && _total > _done
            ? _lastReport * ((double)(_total - _done) / _done) : null;
        progress?.Report(new UpdateProgress(_phase, _message, _done, _total, file, remaining));
    }
}
