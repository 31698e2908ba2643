/*
 * Pairs one reading of the login service's state with per-server statuses.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace CyveRio.Launcher.Core;

public sealed record StatusSnapshot(ServiceState Login, IReadOnlyList<ServerStatus> Servers);
