/*
 * Code-behind for a user control that only loads its XAML-defined content in its constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Common;
using Microsoft.Win32;
using H.NotifyIcon;

namespace SentinelUI
{
    /// <summary>
    /// Interaction logic for HistoryRecord.xaml
    /// </summary>
    public partial class HistoryRecord : UserControl
    {
        public HistoryRecord()
        {
            this.InitializeComponent();
        }
    }
}
