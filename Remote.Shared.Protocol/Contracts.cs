/*
 * Immutable positional records define the shapes of messages exchanged with the relay; as records
 * they compare by value, and nothing here validates their fields or ties one field to another.
 */
namespace Remote.Shared.Protocol;

/// <summary>
/// Only the first three values are required, and the last three default to null, so a caller may
/// leave them out.
/// </summary>
public sealed record JoinRequest(
    string RequestId,
    string SessionId,
    string OperatorName,
    string? ResumeKey = null,
    string? OperatorKey = null,
    string? OperatorKind = null);
/// <summary>
/// Success and Error are set independently, so a reader should not assume Error is null whenever
/// Success is true.
/// </summary>
public sealed record JoinResult(
    bool Success,
    string? Error);
public sealed record DeviceTokenRequest(
    string DeviceId,
    string Secret);
/// <summary>
/// ExpiresAt keeps its UTC offset, so comparisons against it work on the instant rather than on
/// local clock time.
/// </summary>
public sealed record DeviceTokenResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt);
// ── Agent join protocol ───────────────────────────────────────────────────────

/// <summary>
/// Sent by the agent to obtain an operational device identity.
/// </summary>
public sealed record AgentRegistration(
    string DeviceId,
    string DeviceKey,
    string Name);

/// <summary>
/// Response sent to the agent after it attempts to join the tenant as a device.
/// </summary>
public sealed record AgentRegistrationResult(
    bool Success,
    string? Error,
    string DeviceId = "",
    string DeviceKey = "");
/// <summary>
/// Response sent to a waiting agent when a viewer has connected.
/// </summary>
public sealed record ConnectResult(
    bool Success,
    string? Error,
    string SessionId = "",
    string DeviceName = "");
// ── Viewer registration ───────────────────────────────────────────────────────

/// <summary>
/// Relay’s response to a viewer’s registration request.
/// </summary>
public sealed record ViewerRegistrationResult(
    bool Success,
    string? Error,
    string ViewerId = "");
