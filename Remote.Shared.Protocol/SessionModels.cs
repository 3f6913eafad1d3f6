/*
 * Enumerations shared by the hub and its clients: the stages a control session passes through and
 * the kind of admission a viewer login grants.
 */
namespace Remote.Shared.Protocol;

/// <summary>Lifecycle of a control session.</summary>
public enum SessionState
{
    WaitingForOperator,
    AwaitingApproval,
    Active,
    Ended
}

/// <summary>What kind of admission a <see cref="ViewerLoginResult"/> grants.</summary>
public enum ViewerKind
{
    /// <summary>A support case.</summary>
    Support,
    /// <summary>A licence.</summary>
    Licence
}
