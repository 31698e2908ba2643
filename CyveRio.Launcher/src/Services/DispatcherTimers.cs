using Avalonia.Threading;

namespace CyveRio.Launcher.Services;

/// <summary>
/// A clock on the dispatcher's timer, which fires on the UI thread. A
/// tick is not entered twice even when one run outlasts the interval.
/// A tick that throws surfaces as an unhandled dispatcher exception.
/// </summary>
public sealed class DispatcherTimers : ITimers
{
    public IDisposable Every(TimeSpan interval, Func<Task> tick)
    {
        // Each timer has its own flag; it is only touched on the UI thread, so no lock is needed.
        var running = false;
        var timer = new DispatcherTimer(
            interval, DispatcherPriority.Background, async (_, _) =>
        {
            // A tick that arrives while the previous one is still awaiting is dropped, not queued.
            if (running)
            {
                return;
            }
            running = true;
            try
            {
                await tick();
            }
            finally
            {
                running = false;
            }
        });
        timer.Start();
        return new Stopper(timer);
    }

    /// <summary>
    /// Stops the timer.
    /// </summary>
    sealed class Stopper(DispatcherTimer timer) : IDisposable
    {
        public void Dispose()
        {
            timer.Stop();
        }
    }
}
