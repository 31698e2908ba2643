namespace CyveRio.Launcher.Core;

/// Tuning knobs and test seams for updates; the defaults are the production behavior.
internal sealed class UpdateOptions
{
    /// Reads the free space on a disk; the default reads the real one.
    public IFreeSpace FreeSpace { get; init; } = new DiskFreeSpace();

    /// Sees whether the game is running; the default looks at the real processes.
    public IGameProcess Game { get; init; } = new GameProcess();

    /// Waits out a retry delay; real code sleeps, tests record instead.
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;

    /// Pause before each of the follow-up attempts at a failing download (up to four tries in total).
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(10)];

    /// How many files download at once.
    public int ParallelDownloads { get; init; } = 4;

    /// How long the stream of one file's packed bytes may go silent before the try is redone.
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// How often a waiting update checks whether the game has exited.
    public TimeSpan GamePollInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// Shortest gap between two progress events.
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// Extra space demanded on top of the planned bytes.
    public long FreeSpaceMargin { get; init; } = 16 * 1024 * 1024;
}
