/*
 * Groups the relay servers under one expiry timestamp that covers the whole list.
 */
namespace Remote.Shared.Protocol;

public sealed record IceConfiguration(
    IceServerInfo[] IceServers,
    DateTimeOffset ExpiresAt);
