/*
 * Base for self-painted controls: it turns on double-buffered user painting, supplies DPI scaling
 * helpers, and turns font, text and DPI changes into OnPreferredSizeChanged. That method resizes
 * an AutoSize control to GetPreferredSize and asks the parent to relayout, so derived classes only
 * report their size and call it when content that affects size changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>
/// Base for the composite drop-in controls: Per-Monitor DPI aware, AutoSize that re-fits,
/// no flicker, and safe to place on a designer surface.
/// </summary>
[ToolboxItem(false)]
public abstract class UiControlBase : Control
{
    protected UiControlBase()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        ForeColor = Theme.TextPrimary;
    }

    protected int Px(float logical) => Theme.Scale(this, logical);
    protected float PxF(float logical) => Theme.ScaleF(this, logical);
    /// <summary>
    /// DesignMode is set only once the control is sited, so the LicenseManager check also covers
    /// the constructor.
    /// </summary>
    protected bool IsInDesigner => DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime;

    protected void OnPreferredSizeChanged()
    {
        if (AutoSize)
        {
            Size preferred = GetPreferredSize(Size.Empty);
            // Docked controls and children of flow and table panels are sized by their container
            // from the preferred size, so only free-standing ones get Size assigned; the parent is
            // asked to relayout in every case.
            bool freeStanding = Dock == DockStyle.None && Parent is not (FlowLayoutPanel or TableLayoutPanel);
            if (freeStanding) Size = preferred;
        }
        Parent?.PerformLayout(this, "PreferredSize");
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        OnPreferredSizeChanged();
    }

    /// <summary>
    /// Derived controls can return false so text changes only repaint instead of refitting.
    /// </summary>
    protected virtual bool TextAffectsLayout => true;

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (TextAffectsLayout) OnPreferredSizeChanged();
        else Invalidate();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        OnPreferredSizeChanged();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnChangeUICues(UICuesEventArgs e)
    {
        base.OnChangeUICues(e);
        Invalidate();
    }

    protected static Size MeasureText(string text, Font font,
        TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding)
    {
        // Empty text is measured as a space so the height stays one text line instead of 0; the
        // maximum proposed size keeps the text from wrapping.
        if (string.IsNullOrEmpty(text)) text = " ";
        return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), flags);
    }
}
