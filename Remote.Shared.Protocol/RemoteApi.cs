/*
 * Defines the wire contract the agent, viewer and dashboard must agree on: endpoint routes, hub
 * method names for calls in both directions, and the login and licence-redeem messages. Calls to
 * the server are named by HubMethods strings, and calls pushed back to clients arrive through
 * IRemoteClient, whose method names ClientMethods repeats as strings. A viewer posts a
 * ViewerLoginRequest or ViewerLicenceRequest and reads a ViewerLoginResult. In that result only
 * Success and Error must be supplied; every other field defaults to null or false, except Kind,
 * which defaults to Licence.
 */
using System;
using System.Threading.Tasks;

namespace Remote.Shared.Protocol;

/// <summary>Stable route paths for the request endpoints.</summary>
public static class HubRoutes
{
    /// <summary>
    /// These four values are server-relative paths, each starting with a slash, while DefaultServer
    /// below is an absolute https address, so the two kinds cannot be swapped for each other.
    /// </summary>
    public const string Hub = "/hubs/remote";
    public const string DeviceToken = "/api/device/token";
    public const string ViewerLogin = "/api/viewer/login";
    public const string ViewerLicence = "/api/viewer/licence";
    /// <summary>
    /// The absolute address has a scheme and no trailing slash, so appending one of the paths
    /// above, which each begin with a slash, gives a full address with no doubled slash.
    /// </summary>
    public const string DefaultServer = "https://dashboard.vendor.example";
}

/// <summary>
/// Typed client-side view of the SignalR surface for the .NET agent and viewer.
/// </summary>
public interface IRemoteClient
{
    /// <summary>
    /// Each method name here must be spelled exactly like the matching ClientMethods constant,
    /// because those constants carry their own names as values; renaming only one side breaks the
    /// match for pushed calls.
    /// </summary>
    Task JoinRequested(JoinRequest request);
    /// <summary>
    /// All methods except JoinRequested and RequestsChanged take the session id as their first
    /// argument.
    /// </summary>
    Task JoinApproved(string sessionId);
    Task JoinDenied(string sessionId, string reason);
    Task PeerJoined(string sessionId);
    Task PeerLeft(string sessionId);
    Task OfferReceived(string sessionId, SdpMessage offer);
    Task AnswerReceived(string sessionId, SdpMessage answer);
    Task IceCandidateReceived(string sessionId, IceCandidateMessage candidate);
    Task IceRestartRequested(string sessionId);
    /// <summary>
    /// The state travels as a free string rather than as a SessionState value, so no enum check
    /// applies to it at this point.
    /// </summary>
    Task PeerStateReported(string sessionId, string state);
    Task SessionEnded(string sessionId, string reason);
    /// <summary>Pushed when the list of support requests changes.</summary>
    Task RequestsChanged();
    /// <summary>Pushed to a device: a viewer wants remote control.</summary>
    Task InvitationReceived(string sessionId, string deviceName);
}

/// <summary>Server-side method names shared by the .NET-hosted hub and the dashboard.</summary>
public static class HubMethods
{
    /// <summary>
    /// Each value comes from nameof and so equals its own constant name; for example, SendOffer
    /// holds the string "SendOffer". Renaming a constant therefore changes the method name sent
    /// over the wire.
    /// </summary>
    public const string GetIceConfiguration = nameof(GetIceConfiguration);
    public const string RequestSupport = nameof(RequestSupport);
    public const string ResumeSession = nameof(ResumeSession);
    public const string RegisterAgent = nameof(RegisterAgent);
    public const string RegisterViewer = nameof(RegisterViewer);
    public const string InviteViewer = nameof(InviteViewer);
    public const string CreateSession = nameof(CreateSession);
    public const string RespondToJoin = nameof(RespondToJoin);
    public const string SendOffer = nameof(SendOffer);
    public const string EndSession = nameof(EndSession);
    public const string ListSessions = nameof(ListSessions);
    public const string JoinSession = nameof(JoinSession);
    public const string SendAnswer = nameof(SendAnswer);
    public const string LeaveSession = nameof(LeaveSession);
    public const string ConnectToDevice = nameof(ConnectToDevice);
    public const string SendIceCandidate = nameof(SendIceCandidate);
    public const string RequestIceRestart = nameof(RequestIceRestart);
    public const string ReportState = nameof(ReportState);
}

/// <summary>Client method names shared by the .NET-hosted hub and the .NET clients.</summary>
public static class ClientMethods
{
    /// <summary>
    /// The same nameof rule applies here: JoinRequested holds "JoinRequested", which matches the
    /// IRemoteClient method of that name, so both must be renamed together.
    /// </summary>
    public const string JoinRequested = nameof(JoinRequested);
    public const string JoinApproved = nameof(JoinApproved);
    public const string JoinDenied = nameof(JoinDenied);
    public const string PeerJoined = nameof(PeerJoined);
    public const string PeerLeft = nameof(PeerLeft);
    public const string OfferReceived = nameof(OfferReceived);
    public const string AnswerReceived = nameof(AnswerReceived);
    public const string IceCandidateReceived = nameof(IceCandidateReceived);
    public const string IceRestartRequested = nameof(IceRestartRequested);
    public const string PeerStateReported = nameof(PeerStateReported);
    public const string SessionEnded = nameof(SessionEnded);
    public const string RequestsChanged = nameof(RequestsChanged);
    public const string InvitationReceived = nameof(InvitationReceived);
}

/// <summary>
/// Viewer login with a username and password (UserName/Password). The dashboard replies with a
/// <see cref="ViewerLoginResult"/> — either a token the viewer connects with or the two-factor
/// challenge it must answer.
/// </summary>
/// <param name="Support">
/// <c>true</c> (default) for a support login, <c>false</c> for viewer access.
/// </param>
public sealed record ViewerLoginRequest(
    string UserName,
    string Password,
    bool Support = true,
    string? TwoFactorCode = null);

/// <summary>Account (licence) login: redeem a licence code on the viewer's own computer.</summary>
/// <param name="RenewCode">Optional renewal reference sent along with the redeem.</param>
public sealed record ViewerLicenceRequest(
    string Code,
    string HardwareId,
    string MachineName,
    string AppVersion,
    string? RenewCode = null);

/// <param name="Kind">What kind of admission the login grants.</param>
/// <param name="LicenceValidUntil">Expiry of the redeemed licence.</param>
/// <param name="ErrorCode">
/// Stable machine-readable code (see <see cref="ViewerErrors"/>); <see cref="Error"/> is the
/// human-readable text.
/// </param>
public sealed record ViewerLoginResult(
    bool Success,
    string? Error,
    bool RequiresTwoFactor = false,
    string? Token = null,
    DateTimeOffset? ExpiresAt = null,
    string? DisplayName = null,
    ViewerKind Kind = ViewerKind.Licence,
    DateTimeOffset? LicenceValidUntil = null,
    string? ErrorCode = null);

/// <summary>Stable error codes for the viewer login and licence redeem endpoints.</summary>
public static class ViewerErrors
{
    /// <summary>
    /// These are wire strings that travel in ViewerLoginResult.ErrorCode, so they must stay exactly
    /// as spelled; a client matching against an altered value would no longer recognise it.
    /// </summary>
    public const string InvalidCode = "invalid-code";
    public const string Expired = "expired";
    public const string Locked = "locked";
    public const string MaxActivations = "max-activations";
    public const string InvalidRenewCode = "invalid-renew-code";
}

/// <summary>
/// Stable error codes for device-registration failures, in the same spirit as
/// <see cref="ViewerErrors"/>.
/// </summary>
public static class AgentRegistrationErrors
{
    /// <summary>The claimed device id is not valid.</summary>
    public const string InvalidId = "invalid-id";
}
