/*
 * The records that FenriVan.Core hands to the desktop client: one server of the catalog, with the
 * SOCKS5 proxy that the tunnel reaches it through, and the signed-in session with its account.
 */
namespace FenriVan.Core;

/// <summary>
/// A record, so that a catalog refresh can tell a changed server from an unchanged one by value.
/// </summary>
public sealed record ProxyEndpoint(string Id, string Label, string CountryName, int LatencyMs,
    string Host, int Port, string Username, string Password);

public sealed record DesktopUser(string Email, string Name, string Plan);

/// <summary>
/// ExpiresAt may be absent; such a session is then checked only by the API.
/// </summary>
public sealed record DesktopSession(string Token, DesktopUser User, DateTimeOffset? ExpiresAt);
