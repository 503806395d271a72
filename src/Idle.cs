using System;
using System.Windows.Forms;

namespace MelmeVex
{
    /// <summary>
    /// Reports every keyboard and mouse message of the application while the form is alive; the
    /// message itself always goes on to its control.
    /// </summary>
    public sealed class IdleFilter : IMessageFilter
    {
        readonly Form form;
        readonly Action onInput;
        public IdleFilter(Form form, Action onInput) { this.form = form; this.onInput = onInput; }
        public bool PreFilterMessage(ref Message m)
        {
            // WM_KEYDOWN, WM_SYSKEYDOWN, WM_MOUSEMOVE, the button-down messages and WM_MOUSEWHEEL.
            int msg = m.Msg;
            if (!form.IsDisposed && (msg == 0x100 || msg == 0x104 || msg == 0x200 || msg == 0x201 || msg == 0x204 || msg == 0x207 || msg == 0x20A)) onInput();
            return false;
        }
    }

    public static class IdleClock
    {
        /// <summary>
        /// The stored setting is 0 (no limit) or 1–14 hours; anything else falls back to 4.
        /// </summary>
        public static int Hours(int hours) { return hours >= 0 && hours <= 14 ? hours : 4; }
        /// <summary>
        /// Milliseconds left before the idle limit, never below 0; no limit gives long.MaxValue.
        /// </summary>
        public static long Remaining(long lastInput, long now, int hours)
        {
            int limit = Hours(hours);
            if (limit == 0) return long.MaxValue;
            return Math.Max(0L, limit * 3600000L - (now - lastInput));
        }
        /// <summary>
        /// Minutes and seconds, rounded up to whole seconds, e.g. 300000 gives "05:00".
        /// </summary>
        public static string Display(long remaining)
        {
            long seconds = (Math.Max(0L, remaining) + 999) / 1000;
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }
    }
}
