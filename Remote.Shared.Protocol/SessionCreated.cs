/*
 * Immutable reply that carries a new session's identifier and the time it lapses.
 */
namespace Remote.Shared.Protocol;

public sealed record SessionCreated(
    string SessionId,
    DateTimeOffset ExpiresAt);
