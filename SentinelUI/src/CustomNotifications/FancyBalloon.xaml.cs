using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using SentinelUI;


namespace CustomNotifications
{
    /// <summary>
    /// Interaction logic for FancyBalloon.xaml
    /// </summary>
    public partial class FancyBalloon : UserControl
    {
        /// <summary>
        /// A simple custom dependency property that we could bind to.
        /// It holds the notification message text.
        /// </summary>
        public static readonly DependencyProperty BalloonTextProperty =
            DependencyProperty.Register("BalloonText",
            typeof(string), typeof(FancyBalloon),
            new FrameworkPropertyMetadata(""));

        /// <summary>
        /// Bound by name from the XAML text block; renaming the registration breaks the displayed
        /// message.
        /// </summary>
        public string BalloonText
        {
            get { return (string)GetValue(BalloonTextProperty); }
            set { SetValue(BalloonTextProperty, value); }
        }


        /// <summary>
        /// Internal flag for our fade-out closing
        /// </summary>
        private bool isClosing = false;

        public FancyBalloon()
        {
            InitializeComponent();
            // Without this handler the tray icon would close the popup at once and the fade-out
            // would never be seen.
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
            // Only reached before closing starts; once isClosing is set, hovering no longer holds
            // the balloon open.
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
        /// Clicking the body restores the main window and then starts closing the balloon, so the
        /// click both opens the app and dismisses the notice.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WindowCommands.RestoreWindow();
            // Goes through the tray icon rather than the popup so the closing event fires and the
            // fade-out runs.
            H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon(this).CloseBalloon();
        }

    }
}
