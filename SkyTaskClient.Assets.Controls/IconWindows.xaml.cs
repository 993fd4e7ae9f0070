/*
 * A pop-up notice that shows a tip text under a header coloured by level. Each of its three
 * buttons collapses the control. View and All also send a string on the MVVM Light Messenger with
 * the "ShowMsgListWindow" token, for whatever code has registered for it.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SkyTaskClient.Assets.Controls
{
    /// <summary>
    /// IconWindows.xaml 的交互逻辑
    /// </summary>
    public partial class IconWindows : UserControl
    {
        public IconWindows()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only levels 1 to 4 set a header brush. Any other level changes just the text, so the
        /// header keeps its previous background.
        /// </summary>
        public void SetTxt(string str, int level)
        {
            tbTip.Text = str;

            if (level == 1)
            {
                this.head.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2ADF7F"));
            }
            else if (level == 2)
            {
                this.head.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5AAEFE"));
            }
            else if (level == 3)
            {
                this.head.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFC32A"));
            }
            else if (level == 4)
            {
                this.head.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFF5959"));
            }
        }

        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
            // View sends "1" and All sends "0" on the same token, so receivers tell the two
            // buttons apart by this payload.
            Messenger.Default.Send<string>("1", "ShowMsgListWindow");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only hides the control and sends no message.
            this.Visibility = Visibility.Collapsed;
        }

        private void btnAll_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
            Messenger.Default.Send<string>("0", "ShowMsgListWindow");
        }
    }
}
