/*
 * Request record whose white-label id and licence key are optional and default to null.
 */
namespace Remote.Shared.Protocol;

public sealed record SupportRequest(
    string Name,
    string Message,
    string Code,
    int? WhiteLabelId = null,
    string? LicenceKey = null);
