/*
 * Wraps a loading animation: the ShowLoading storyboard is looked up once in the constructor, and
 * Start and Stop begin and stop that cached storyboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace SwitchLock
{
    /// <summary>
    /// Interaction logic for Loading.xaml
    /// </summary>
    public partial class Loading : UserControl
    {
        Storyboard ShowLoading;

        public Loading()
        {
            this.InitializeComponent();
            this.ShowLoading = this.TryFindResource("ShowLoading") as Storyboard;
        }

        public void Start()
        {
            this.ShowLoading.Begin();
        }

        public void Stop()
        {
            this.ShowLoading.Stop();
        }
    }
}
