using System.ComponentModel;
using System.Diagnostics;

namespace CyveRio.Launcher.Core;

/// <summary>The game as a process: running when a process's program file is the installed exe.</summary>
public sealed class GameProcess : IGameProcess
{
    private readonly string _productName;

    public GameProcess(string productName) => _productName = productName;

    public GameProcess() : this("CyveRio") { }

    public bool IsRunning(string installDir, string exe)
    {
        var path = InstallPaths.Resolve(installDir, exe);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, path, InstallPaths.FileNameComparison))
                        return true;
                }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Another user's process, or one that just ended: not ours.
                }
            }
        }
        return false;
    }

    public void Start(string installDir, string exe, IReadOnlyList<string> args)
    {
        var path = InstallPaths.Resolve(installDir, exe);
        try
        {
            // The installer writes files without their mode, so the game gets its execute bit here.
            if (!OperatingSystem.IsWindows() && File.Exists(path))
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            var start = new ProcessStartInfo(path) { WorkingDirectory = installDir, UseShellExecute = false };
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using var _ = Process.Start(start);
        }
        catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException)
        {
            throw new UpdateException($"{_productName} couldn't be started ({e.Message}). Try Repair from the menu.", e);
        }
    }
}
