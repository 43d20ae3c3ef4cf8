/*
 * Event names that ModeClient writes into the "event" member of each filed event; the tests
 * compare sent batches against these strings. ModeClient never names the four system events
 * itself: they arrive through SystemEvent, which files whatever name its caller passes.
 */
namespace Mode.Metrics
{
    /// <summary>The names events are filed under.</summary>
    internal static class Names
    {
        public const string AppStart = "app_start";
        public const string AppExit = "app_exit";
        public const string Click = "click";
        public const string Screen = "screen";
        public const string WindowOpen = "window_open";
        public const string WindowFocus = "window_focus";
        public const string WindowBlur = "window_blur";
        public const string WindowClose = "window_close";
        public const string Error = "error";
        public const string SystemSuspend = "system_suspend";
        public const string SystemResume = "system_resume";
        public const string SystemLock = "system_lock";
        public const string SystemUnlock = "system_unlock";
    }
}
