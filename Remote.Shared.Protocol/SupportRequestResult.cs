/*
 * Outcome record with nullable error, session and resume fields; ExpiresAt is always required.
 */
namespace Remote.Shared.Protocol;

public sealed record SupportRequestResult(
    bool Success,
    string? Error,
    string? SessionId,
    DateTimeOffset ExpiresAt,
    string? ResumeKey);
