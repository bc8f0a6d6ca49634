/*
 * Starts the tray monitor only when no other process holds the named mutex, and a second launch
 * returns at once without showing anything. It then looks for a --configure switch, enables visual
 * styles and runs the WinForms message loop on a TrayApplicationContext, telling it whether to
 * open configuration at start.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DalmeRo.Common;

namespace DalmeRo.Tray
{
    /// <summary>
    /// Ponto de entrada do monitor da bandeja (instância única via Mutex).
    /// </summary>
    internal static class Program
    {
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool DestroyIcon(IntPtr hIcon);

        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            // The using block keeps the mutex alive for the whole message loop, so the
            // single-instance check holds until the monitor exits.
            using (Mutex mutex = new Mutex(true, AppConstants.MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    return;
                }

                bool openConfigureOnStart = false;
                foreach (string arg in args ?? new string[0])
                {
                    if (string.Equals(arg, "--configure", StringComparison.OrdinalIgnoreCase))
                        openConfigureOnStart = true;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TrayApplicationContext(openConfigureOnStart));
            }
        }
    }
}
