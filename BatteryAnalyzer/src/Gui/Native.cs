using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui
{
    // user32 calls the window needs. Each falls back when the entry point or the DLL is missing,
    // as on Windows before 10 (GetDpiForWindow) and under Mono (all of them).
    internal static class Native
    {
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetDpiForWindowNative(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPosNative(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIconNative(IntPtr icon);

        // The window's DPI, else the DPI its Graphics reports.
        public static int GetDpi(Control control)
        {
            try
            {
                uint dpi = GetDpiForWindowNative(control.Handle);
                if (dpi > 0) return (int)dpi;
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            using (Graphics g = control.CreateGraphics())
                return (int)Math.Round(g.DpiX);
        }

        public static void SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags)
        {
            try { SetWindowPosNative(hwnd, insertAfter, x, y, cx, cy, flags); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }

        public static void DestroyIcon(IntPtr icon)
        {
            if (icon == IntPtr.Zero) return;
            try { DestroyIconNative(icon); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }
    }
}
