/*
 * Positional record that pairs relay URLs with one shared username and credential.
 */
namespace Remote.Shared.Protocol;

public sealed record IceServerInfo(string[] Urls, string Username, string Credential);
