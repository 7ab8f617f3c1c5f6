using System.Windows.Controls;

namespace NetworkSharing
{
    /// <summary>
    /// The panel shown instead of HostedNetworkInformation on Windows 10 builds after 10586, which link to the system's hotspot settings
    /// </summary>
    public partial class HostedNetworkInformationRS : UserControl
    {
        public HostedNetworkInformationRS()
        {
            InitializeComponent();
        }
    }
}
