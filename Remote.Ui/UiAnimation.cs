/*
 * Animation helpers: FrameTimer runs a callback on the UI thread through a WinForms timer, and
 * Tween eases a value from where it is toward a target over a fixed duration. An owner retargets
 * the tween, starts the timer, and stops it once Step returns false.
 */
using System;
using System.Windows.Forms;

namespace Remote.Ui;

/// <summary>
/// A frame timer for animations: a thin wrapper around a WinForms timer that only
/// starts or stops when its state actually changes.
/// </summary>
internal sealed class FrameTimer : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer;

    public FrameTimer(int intervalMs, Action tick)
    {
        _timer = new System.Windows.Forms.Timer { Interval = intervalMs };
        _timer.Tick += (_, _) => tick();
    }

    public bool Running => _timer.Enabled;
    /// <summary>
    /// Start and Stop do nothing when the timer is already in that state, so repeated calls are
    /// harmless.
    /// </summary>
    public void Start() { if (!_timer.Enabled) _timer.Start(); }
    public void Stop() { if (_timer.Enabled) _timer.Stop(); }
    public void Dispose() { _timer.Stop(); _timer.Dispose(); }
}

/// <summary>
/// Linear 0..1 animation clock with an ease-out cubic response. Owners loop their frame
/// timer while <see cref="Step"/> reports work; controls should call SetTarget without
/// animation for immediate state changes (e.g. while the form is loading or disabled).
/// </summary>
internal sealed class Tween
{
    private float _from, _to, _value;
    private long _start;
    private readonly int _durationMs;

    /// <summary>
    /// A duration of at least 1 ms keeps Step from dividing by zero.
    /// </summary>
    public Tween(int durationMs) { _durationMs = Math.Max(1, durationMs); }

    public float Value => _value;
    public bool Done => Math.Abs(_value - _to) < 0.001f;

    public void SetTarget(float target, bool animate)
    {
        // Without animation the value jumps to the target, so the next Step reports finished at
        // once.
        if (!animate) { _value = _from = _to = target; return; }
        // Retargeting to the current target is ignored so a running animation keeps its timing; a
        // new target starts from the present value with the full duration.
        if (Math.Abs(target - _to) < 0.0001f) return;
        _from = _value;
        _to = target;
        _start = Environment.TickCount64;
    }

    /// <summary>Advances one frame; returns false once the animation has finished.</summary>
    public bool Step()
    {
        if (Done) { _value = _to; return false; }
        float t = Math.Clamp((float)(Environment.TickCount64 - _start) / _durationMs, 0f, 1f);
        // Ease-out cubic: at t = 0.5 eased is 1 - 0.125 = 0.875, so a 0 to 1 tween reads 0.875
        // after 60 of its 120 ms.
        float eased = 1f - (1f - t) * (1f - t) * (1f - t);
        _value = _from + (_to - _from) * eased;
        if (t >= 1f) { _value = _to; return false; }
        return true;
    }
}
