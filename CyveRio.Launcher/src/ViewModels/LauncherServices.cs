namespace CyveRio.Launcher.ViewModels;

using CyveRio.Launcher.Core;
using CyveRio.Launcher.Services;

/// <summary>Everything <see cref="MainViewModel"/> needs to orchestrate the launcher — the domain-layer
/// implementations plus the UI-facing services — gathered into one immutable bundle and supplied to the
/// view-model constructor.</summary>
public sealed record LauncherServices(
    LauncherConfig Config,
    Version LauncherVersion,
    IUpdateService Updates,
    INewsSource News,
    IPatchNotesSource PatchNotes,
    IStatusSource Status,
    ILauncherSettingsStore Settings,
    IGameProcess Game,
    IInstallMover Mover,
    ILauncherUpdater LauncherUpdater,
    INewsImageLoader NewsImages,
    IShell Shell,
    ITimers Timers,
    ILauncherLog Log);
