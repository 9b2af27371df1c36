using System;
using System.Runtime.InteropServices;

namespace BRATAVIK.Arvakr
{
    /// <summary>
    /// Hides and restores the native Windows console window owned by the host process.
    /// </summary>
    internal static class HostConsole
    {
        private static bool _hidden;

        private const int SW_HIDE = 0;
        private const int SW_SHOWNOACTIVATE = 4;

        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);

        internal static bool Hidden => _hidden;

        /// <summary>Hide the host console. Idempotent; silent if there
        /// is no console at all.</summary>
        internal static void Hide()
        {
            try
            {
                var h = GetConsoleWindow();
                if (h == IntPtr.Zero) return;
                ShowWindow(h, SW_HIDE);
                _hidden = true;
            }
            catch { /* best-effort cosmetics only */ }
        }

        /// <summary>Restore the host console without activating it.</summary>
        internal static void Show()
        {
            try
            {
                var h = GetConsoleWindow();
                if (h == IntPtr.Zero) return;
                ShowWindow(h, SW_SHOWNOACTIVATE);
                _hidden = false;
            }
            catch { /* best-effort cosmetics only */ }
        }
    }
}
