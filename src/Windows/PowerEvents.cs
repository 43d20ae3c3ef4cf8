/*
 * Forwards Windows suspend, resume, lock and unlock notifications to the client as system events,
 * subscribing once per process; other power modes and session-switch reasons are ignored.
 */
using System;
using Microsoft.Win32;

namespace Mode.Metrics.Windows
{
    internal static class PowerEvents
    {
        private static bool attached;

        internal static void Attach(ModeClient client)
        {
            // Later calls return here, so the handlers are never added twice.
            if (attached || !OperatingSystem.IsWindows()) { return; }
            // Set before subscribing, so a subscription that throws is not retried on a later
            // call.
            attached = true;
            try
            {
                SystemEvents.PowerModeChanged += (_, e) =>
                {
                    if (e.Mode == PowerModes.Suspend) { client.SystemEvent(Names.SystemSuspend); }
                    else if (e.Mode == PowerModes.Resume) { client.SystemEvent(Names.SystemResume); }
                };
                SystemEvents.SessionSwitch += (_, e) =>
                {
                    if (e.Reason == SessionSwitchReason.SessionLock) { client.SystemEvent(Names.SystemLock); }
                    else if (e.Reason == SessionSwitchReason.SessionUnlock) { client.SystemEvent(Names.SystemUnlock); }
                };
            }
            catch { /* ignore */ }
        }
    }
}
