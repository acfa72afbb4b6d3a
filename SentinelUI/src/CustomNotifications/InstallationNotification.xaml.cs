using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace CustomNotifications
{
    public partial class InstallationNotification : UserControl
    {
        /// <summary>
        /// Message text shown beside the icon; the XAML binds to it by element name, so the
        /// registered name must stay "BalloonText".
        /// </summary>
        public static readonly DependencyProperty BalloonTextProperty =
            DependencyProperty.Register("BalloonText",
            typeof(string), typeof(InstallationNotification),
            new FrameworkPropertyMetadata(""));

        public string BalloonText
        {
            get { return (string)GetValue(BalloonTextProperty); }
            set { SetValue(BalloonTextProperty, value); }
        }

        private bool isClosing = false;

        public InstallationNotification()
        {
            InitializeComponent();
            // Registering here lets OnBalloonClosing mark the close as handled, so the FadeOut
            // storyboard runs before the popup is closed.
            H.NotifyIcon.TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            // if you do not mark the Closing event as Handled, the notification will automatically close
            e.Handled = true;

            // options: fade animations or manual tweening
            //animate fade-out, store a flag and collapse it in the animation
            isClosing = true;

        }
        /// <summary>
        ///dismisses the tooltip.
        /// </summary>
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
        }

        /// <summary>
        /// If the users hovers over the balloon, we don't close it.
        /// </summary>
        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            //but if we're already in the process of closing anyway, there's nothing
            //we can do about it anyway...
            if (isClosing) return;

            //the tray icon assigned this attached property to simplify access
            H.NotifyIcon.TaskbarIcon taskbarIcon = H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon(this);
            // Hovering restarts the tray icon's close countdown, so the balloon stays open while
            // the pointer is over it.
            taskbarIcon.ResetBalloonCloseTimer();
        }

        /// <summary>
        /// Closes the popup once the fade-out animation completed.
        /// The animation was triggered in XAML through the attached
        /// BalloonClosing event.
        /// </summary>
        private void OnFadeOutCompleted(object sender, System.EventArgs e)
        {
            ((System.Windows.Controls.Primitives.Popup)(this.Parent)).IsOpen = false;
        }

        /// <summary>
        /// Clicking the body brings the main window back and focused, then starts the balloon's
        /// close.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SentinelUI.WindowCommands.RestoreWindow();
            // Show before Activate: a hidden window cannot take focus.
            SentinelUI.Core.CurrentWindow.Show();
            SentinelUI.Core.CurrentWindow.Activate();
            // Closing last means the FadeOut animation still plays after the window is restored.
            H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
        }
    }
}
