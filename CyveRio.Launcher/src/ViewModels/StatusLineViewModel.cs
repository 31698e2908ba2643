/*
 * Turns a status snapshot into display lines: the login server first, then one line per game
 * server in the snapshot's order, each carrying a state the view styles by. Checking stands in
 * before any snapshot arrives.
 */
using CyveRio.Launcher.Core;
using CyveRio.Launcher.Services;

namespace CyveRio.Launcher.ViewModels;

public sealed class StatusLineViewModel(string text, ServiceState state)
{
    public static StatusLineViewModel Checking { get; } =
        new("Login server: checking...", ServiceState.Unknown);

    public static IReadOnlyList<StatusLineViewModel> From(StatusSnapshot snapshot)
    {
        var lines = new List<StatusLineViewModel>
        {
            new("Login server: " + Word(snapshot.Login), snapshot.Login),
        };
        foreach (var server in snapshot.Servers)
        {
            // A server's Online flag alone picks its state, so server lines are never Unknown.
            lines.Add(server.Online
                ? new(server.Name + ": online, " + Texts.Players(server.Players), ServiceState.Online)
                : new(server.Name + ": offline", ServiceState.Offline));
        }
        return lines;
    }

    /// <summary>
    /// Any state but Online or Offline, Unknown included, reads as "checking...".
    /// </summary>
    static string Word(ServiceState state) => state switch
    {
        ServiceState.Online => "online",
        ServiceState.Offline => "offline",
        _ => "checking...",
    };

    public string Text { get; } = text;

    public ServiceState State { get; } = state;

    public bool IsOnline => State == ServiceState.Online;

    public bool IsOffline => State == ServiceState.Offline;

    public bool IsUnknown => State == ServiceState.Unknown;
}
