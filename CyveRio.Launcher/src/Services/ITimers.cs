using System;
using System.Threading.Tasks;

namespace CyveRio.Launcher.Services;

/// <summary>
/// Repeating timers the view model delegates to the Avalonia dispatcher, keeping it Avalonia-
/// agnostic. Dispose a timer to cancel it.
/// </summary>
public interface ITimers
{
    /// <summary>
    /// Invoke <paramref name="tick"/> every <paramref name="interval"/> until the returned timer
    /// is disposed.
    /// </summary>
    public IDisposable Every(TimeSpan interval, Func<Task> tick);
}
