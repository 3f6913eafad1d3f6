/*
 * Claim type names for a device's id and name, both carrying the same "remote:" prefix.
 */
namespace Remote.Shared.Protocol;

/// <summary>Names of JWT claims and SignalR connection claims the platform uses.</summary>
public static class RemoteClaims
{
    public const string DeviceId = "remote:device_id";
    public const string DeviceName = "remote:device_name";
}
