/*
 * One ICE candidate, shaped like the browser's RTCIceCandidateInit; the media line may be named by
 * id, by index, or by both, so both stay optional.
 */
namespace Remote.Shared.Protocol;

public sealed record IceCandidateMessage(string Candidate, string? SdpMid, int? SdpMLineIndex);
