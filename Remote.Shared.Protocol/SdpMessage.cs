/*
 * A WebRTC session description, offer or answer, shaped like the browser's RTCSessionDescription so
 * the dashboard can hand it to its RTCPeerConnection as it arrives.
 */
namespace Remote.Shared.Protocol;

public sealed record SdpMessage(string Type, string Sdp);
