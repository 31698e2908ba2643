namespace CyveRio.Launcher.Services;

/// <summary>An <see cref="IProgress{T}"/> that reports back on the synchronization context it
/// was created on — which in an Avalonia window is the UI thread.</summary>
public sealed class UiProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    private readonly SynchronizationContext? _context;

    public UiProgress(Action<T> handler)
    {
        _handler = handler;
        // Captured at construction, so create it on the UI thread for reports to return there.
        _context = SynchronizationContext.Current;
    }

    public void Report(T value)
    {
        // On the captured thread already, the handler runs inline without a post round trip.
        if (_context is null || SynchronizationContext.Current == _context)
            _handler(value);
        else
            _context.Post(_ => _handler(value), null);
    }
}
