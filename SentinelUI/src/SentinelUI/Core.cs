/*
 * Holds the main window in a static field and raises AfterInitialization only when a window is
 * first set after none. App subscribes to that event to start its pipe client.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace SentinelUI
{
    /// <summary>
    /// Core class is a static class holding the current main window and raising an event
    /// once the main window has been set for the first time.
    /// </summary>
    public static class Core
    {
        internal static MainWindow m_Wnd = null;
        public static byte bRetryTimes = 0;

        public delegate void InitializationDoneCallback();

        private static InitializationDoneCallback AfterInitialization_Handlers;
        private static object AfterInitialization_Lock = new Object();

        public static void SetWnd(MainWindow wnd)
        {
            // Computed before the overwrite, so replacing one window with another does not raise
            // the event; setting null and then a window again does.
            bool bReportReadyForDriverInit = (m_Wnd == null && wnd != null);

            m_Wnd = wnd;
            if (bReportReadyForDriverInit)
            {
                RaiseAfterInitialization();
            }
        }

        public static MainWindow CurrentWindow
        {
            get { return m_Wnd; }
        }

        public static event InitializationDoneCallback AfterInitialization
        {
            add { lock (AfterInitialization_Lock) { AfterInitialization_Handlers += value; } }
            remove { lock (AfterInitialization_Lock) { AfterInitialization_Handlers -= value; } }
        }

        private static void RaiseAfterInitialization()
        {
            // Runs on SetWnd's caller thread, and handlers subscribed after this raise are never
            // called.
            if (AfterInitialization_Handlers != null)
                AfterInitialization_Handlers();
        }
    }
}
