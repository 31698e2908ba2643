/*
 * Holds the delivery and sign-in addresses, a list of public keys and a product name as one
 * immutable value.
 */
namespace CyveRio.Launcher.Core;

public sealed record LauncherConfig(
    Uri CdnBaseUrl,
    Uri AuthUrl,
    IReadOnlyList<string> PublicKeys,
    string ProductName);
