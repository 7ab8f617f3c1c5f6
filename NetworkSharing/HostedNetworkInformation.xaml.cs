/*
 * Code-behind for a WPF user control; this part only builds the control from its XAML markup.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using QuickAccess;

namespace NetworkSharing
{
    /// <summary>
    /// HostedNetworkInformation.xaml 的交互逻辑
    /// </summary>
    public partial class HostedNetworkInformation : UserControl
    {
        public HostedNetworkInformation()
        {
            // Loads the XAML-defined content; without this call the control would render empty.
            InitializeComponent();
        }
    }
}
