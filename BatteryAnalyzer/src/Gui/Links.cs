using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BatteryAnalyzer.Gui
{
    internal static class Links
    {
        // Opens the URL in the default browser. Where no browser can be started, the URL is shown
        // so it can still be typed in.
        public static void Open(IWin32Window owner, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
                return;
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
            catch (FileNotFoundException) { }
            catch (PlatformNotSupportedException) { }
            MessageBox.Show(owner, "The web browser could not be opened. Please visit:\n\n" + url,
                BatteryAnalyzer.Program.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
