/*
 * The looks a UiButton can take; each picks the colour triple the button paints with.
 */
namespace Remote.Ui;

/// <summary>Visual style of a <see cref="UiButton"/>.</summary>
public enum UiButtonStyle
{
    /// <summary>
    /// Solid brand-blue button, the main action of a surface. The zero value, so a new button
    /// starts as Primary, matching Style's DefaultValue.
    /// </summary>
    Primary,
    /// <summary>Bordered surface button for the other actions.</summary>
    Secondary,
    /// <summary>Solid red button for destructive actions.</summary>
    Danger,
    /// <summary>Quiet ghost button for tool strips; tinted only on hover and press.</summary>
    Toolbar
}
