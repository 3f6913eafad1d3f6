/*
 * Short claim values naming the permissions a remote-control token can carry, plus the two role
 * values that tell a device token apart from an operator token.
 */
namespace Remote.Shared.Protocol;

/// <summary>Names of custom permission claims exchanged inside Agent/Manager tokens.</summary>
public static class RemoteFeatures
{
    public const string FullKeyboard = "kbd";
    public const string Clipboard = "clip";
    public const string Files = "files";
    public const string Screens = "screens";
    public const string Admin = "admin";
    public const string Elevated = "elevated";
}

/// <summary>JWT role values carried on remote-control tokens.</summary>
public static class RemoteRoles
{
    public const string Device = "device";
    public const string Operator = "operator";
}
