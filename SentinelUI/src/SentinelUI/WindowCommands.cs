using System.Windows;

namespace SentinelUI
{
    public static class WindowCommands
    {
        /// <summary>
        /// Shows the main window from hidden or minimized and activates it.
        /// </summary>
        public static void RestoreWindow()
        {
            MainWindow window = Core.CurrentWindow;
            window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
        }

        /// <summary>
        /// Disposes the tray icon, so that none is left behind, and closes the main window.
        /// </summary>
        public static void CloseWindow()
        {
            MainWindow window = Core.CurrentWindow;
            window.MyNotifyIcon.Dispose();
            // On shutdown WPF has closed the window before Application_Exit, and a second Close
            // throws.
            if (PresentationSource.FromVisual(window) != null)
                window.Close();
        }
    }
}
