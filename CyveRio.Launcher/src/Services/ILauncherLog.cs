using System;

namespace CyveRio.Launcher.Services;

/// <summary>
/// The launcher's log, writing lines to one small rolling file. Warnings and errors carry the
/// exception.
/// </summary>
public interface ILauncherLog
{
    /// <summary>The folder the log lives in, which "view logs" opens.</summary>
    public string Directory { get; }

    /// <summary>
    /// Info takes no exception; only warnings and errors can carry one.
    /// </summary>
    public void Info(string message);
    /// <summary>
    /// The exception is optional and defaults to null, so a warning can be logged without one.
    /// </summary>
    public void Warn(string message, Exception? error = null);
    public void Error(string message, Exception? error = null);
}
