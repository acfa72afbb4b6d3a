using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using CustomNotifications;

namespace SentinelUI
{
    /// <summary>
    /// The main window: the tray icon, the threat history and the settings. App hands the agent's
    /// notifications to it on its dispatcher.
    /// </summary>
    public partial class MainWindow : Window
    {
        private const int BALLOON_TIMEOUT = 5000;

        public MainWindow()
        {
            InitializeComponent();
            TrayState state = ((App)App.Current).currentState;
            changeTrayIcon(States.GetIconForState(state), States.GetUserStringForState(state));
            Core.SetWnd(this);
        }

        public void threatFound(Nullable<ThreatUINotification> notification, bool shouldNotify, bool fromHistory)
        {
            ThreatUINotification threat = notification.Value;
            if (shouldNotify)
            {
                FancyBalloon balloon = new FancyBalloon();
                balloon.BalloonText = String.Format("Threat found: {0}\n{1}", threat.Description, threat.Path);
                MyNotifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, BALLOON_TIMEOUT);
            }

            if (((App)App.Current).threatHistoryEnable)
            {
                HistoryRecord record = new HistoryRecord();
                record.txt_timestamp_event.Text = DateTime.FromFileTime((long)threat.TimeStamp).ToString();
                record.txt_path_event.Text = threat.Path;
                record.txt_hash_event.Text = threat.Hash;
                // Live threats go on top; the replayed history keeps its order below them.
                if (fromHistory)
                    pnl_history.Children.Add(record);
                else
                    pnl_history.Children.Insert(0, record);
            }
        }

        public void deviceControlUIFound(Nullable<DeviceControlUINotification> notification, bool shouldNotify)
        {
            if (!shouldNotify)
                return;
            DeviceControlUINotification device = notification.Value;
            InstallationNotification balloon = new InstallationNotification();
            balloon.BalloonText = String.Format("The installation of {0} ({1}) was blocked.", device.deviceName, device.deviceInterface);
            MyNotifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, BALLOON_TIMEOUT);
        }

        public void changeTrayIcon(Icon icon, string tooltip)
        {
            MyNotifyIcon.Icon = icon;
            MyNotifyIcon.ToolTipText = tooltip;
        }

        public void resetHistory()
        {
            pnl_history.Children.Clear();
        }

        private void MyNotifyIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            WindowCommands.RestoreWindow();
        }

        /// <summary>
        /// Closing hides the window to the tray; the program ends through App's own exits, where
        /// the cancel is ignored.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
