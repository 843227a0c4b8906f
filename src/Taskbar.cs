/*
 * Hides the window of class Shell_TrayWnd as soon as an instance is created, and shows it again
 * through Show or when the finalizer runs.
 */
using System.Runtime.InteropServices;

namespace Torritix.GalveVex.Plugins
{
    class Taskbar
    {
        const int SW_HIDE = 0;
        const int SW_SHOW = 1;

        [DllImport("user32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int FindWindow(string className, string windowText);

        [DllImport("user32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int ShowWindow(int hwnd, int command);

        /// <summary>
        /// Looked up again on each Show or Hide call rather than cached.
        /// </summary>
        int Handle => FindWindow("Shell_TrayWnd", "");

        public Taskbar() => Hide();
        ~Taskbar() => Show();
        public void Show() => ShowWindow(Handle, SW_SHOW);
        void Hide() => ShowWindow(Handle, SW_HIDE);
    }
}
