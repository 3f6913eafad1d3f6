/*
 * Positional record describing one session; only the first five parameters must be given.
 */
namespace Remote.Shared.Protocol;

/// <summary>
/// Omitted arguments default to null, Invitation to false, and ExpiresAt to no value.
/// </summary>
public sealed record SessionSummary(
    string SessionId,
    string DeviceId,
    string DeviceName,
    SessionState State,
    DateTimeOffset CreatedAt,
    string? Message = null,
    string? RemoteAddress = null,
    string? LicenceName = null,
    string? WhiteLabelName = null,
    bool Invitation = false,
    DateTimeOffset? ExpiresAt = null);
