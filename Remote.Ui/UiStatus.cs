/*
 * The connection states a UiStatusPill shows; each has its own accent colour and Busy its own
 * spinning indicator.
 */
namespace Remote.Ui;

/// <summary>State shown by a <see cref="UiStatusPill"/>.</summary>
public enum UiStatus
{
    /// <summary>
    /// Nothing to report yet. The zero value, so a new pill starts Neutral, matching Status's
    /// DefaultValue.
    /// </summary>
    Neutral,
    Ok,
    /// <summary>Work in progress: the dot becomes a spinning ring.</summary>
    Busy,
    Warning,
    Error
}
