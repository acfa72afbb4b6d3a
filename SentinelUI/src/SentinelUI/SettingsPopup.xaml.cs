/*
 * Code-behind for a settings popup control that loads its XAML and lets the owner set the
 * last-update text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using H.NotifyIcon;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.Sockets;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SentinelUI
{
    /// <summary>
    /// Interaction logic for SettingsPopup.xaml
    /// </summary>
    public partial class SettingsPopup : UserControl
    {
        public string LastUpdateTxt
        {
            // Write-only property; the value goes straight into the txt_update_date element.
            set { txt_update_date.Text = value; }
        }
        public SettingsPopup()
        {
            this.InitializeComponent();
        }

        private void txt_monitor_only_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
