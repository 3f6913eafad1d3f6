using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Remote.Tests;

/// <summary>
/// One long-lived STA thread owns every control the tests create, since Mono keeps one message
/// queue per thread. Run shows a fresh form there, hands it to the test body and closes it after.
/// </summary>
internal static class UiThread
{
    private static readonly BlockingCollection<Action> Work = new();

    static UiThread()
    {
        var thread = new Thread(() => { foreach (var action in Work.GetConsumingEnumerable()) action(); })
        { IsBackground = true, Name = "UI tests" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action<Form> body)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                using var form = new Form { ClientSize = new Size(480, 360), StartPosition = FormStartPosition.Manual };
                form.Show();
                Pump();
                body(form);
            }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>Runs the message loop until the condition holds, or for a short while without one.</summary>
    public static bool Pump(Func<bool>? until = null, int timeoutMs = 5000)
    {
        var clock = Stopwatch.StartNew();
        do
        {
            Application.DoEvents();
            if (until?.Invoke() == true) return true;
            Thread.Sleep(5);
        } while (clock.ElapsedMilliseconds < (until == null ? 50 : timeoutMs));
        return until == null;
    }

    private const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_CHAR = 0x102, WM_SYSCHAR = 0x106, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;
    private static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>
    /// Delivers a key to a control the way the message loop does (pre-processing first, then the
    /// control's own window procedure); Xvfb has no window manager to make a form active for real
    /// keyboard input.
    /// </summary>
    public static void Key(Control target, Keys key, char? typed = null)
    {
        Send(target, WM_KEYDOWN, (int)key);
        if (typed != null) Send(target, WM_CHAR, typed.Value);
        Send(target, WM_KEYUP, (int)key);
        Pump();
    }

    public static void KeyDown(Control target, Keys key) { Send(target, WM_KEYDOWN, (int)key); Pump(); }
    public static void KeyUp(Control target, Keys key) { Send(target, WM_KEYUP, (int)key); Pump(); }

    /// <summary>Each character as its key's down, the character, and its key's up.</summary>
    public static void Type(Control target, string text)
    {
        foreach (char c in text) Key(target, char.IsLetterOrDigit(c) ? (Keys)char.ToUpperInvariant(c) : Keys.None, c);
    }

    /// <summary>Alt plus a letter: the form looks for the control whose text marks it as access key.</summary>
    public static void AccessKey(Control target, char letter) { Send(target, WM_SYSCHAR, letter); Pump(); }

    /// <summary>A left click in the middle of the control.</summary>
    public static void Click(Control target)
    {
        int at = (target.Height / 2 << 16) | target.Width / 2;
        Send(target, WM_LBUTTONDOWN, 1, at);
        Send(target, WM_LBUTTONUP, 0, at);
        Pump();
    }

    private static void Send(Control target, int msg, int wParam, int lParam = 0)
    {
        var m = Message.Create(target.Handle, msg, (IntPtr)wParam, (IntPtr)lParam);
        if (!target.PreProcessMessage(ref m)) WndProc.Invoke(target, [m]);
    }
}
