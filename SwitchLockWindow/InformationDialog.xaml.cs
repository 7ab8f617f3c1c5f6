/*
 * Shows a dialog whose title carries the manufacturer name from the registry and whose texts and
 * icon come from localized resources chosen by the InfoDialogStyle passed in. Once the native
 * window exists, its size is recorded and every later resize is undone. Any state other than
 * Minimized is forced back to Normal, so the dialog keeps a fixed size. The OK and close buttons
 * both just close it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SwitchLock
{
    /// <summary>
    /// Selects which resource strings and layout the dialog uses; CheckInfoDetail hides the info
    /// text and shows the detail grid in its place.
    /// </summary>
    public enum InfoDialogStyle
    {
        CheckInfo,
        CheckInfoDetail,
        WarningInfo
    }
    public partial class InformationDialog : Window
    {
        private double WindowHeight;
        private double WindowWidth;

        public InformationDialog(InfoDialogStyle style = InfoDialogStyle.CheckInfo)
        {
            this.InitializeComponent();
            // If the lookup gives null, a fixed fallback name is used before the [Brand]
            // placeholder in the XAML title is replaced.
            string manufacturer_name = TsDotNetLib.Registry.GetStringLM("SOFTWARE\\OEM\\Quick Access", "Manufacturer_Name");
            if (manufacturer_name == null)
            {
                manufacturer_name = "Alririo";
            }
            this.textblock_MainTitle.Text = this.textblock_MainTitle.Text.Replace("[Brand]", manufacturer_name);
 

            if (style == InfoDialogStyle.CheckInfo)
            {
                this.TextBlock_Title.Text = this.TryFindResource("MUI_SLInfo1").ToString();
                this.TextBlock_Info.Text = this.TryFindResource("MUI_SLInfo2").ToString();
            }
            else if( style == InfoDialogStyle.CheckInfoDetail)
            {
                this.TextBlock_Title.Text = this.TryFindResource("MUI_SLInfo1").ToString();
                this.TextBlock_Info.Visibility = System.Windows.Visibility.Hidden;
                this.Grid_Detail.Visibility = System.Windows.Visibility.Visible;
                // NaN is the WPF Auto height, so the detail grid sizes to its content.
                this.Grid_Detail.Height = double.NaN;
            }
            else if (style == InfoDialogStyle.WarningInfo)
            {
                // Only the warning style swaps the icon brush for the WarningIcon resource; the
                // other styles keep the icon set in XAML.
                this.Canvas_Icon.Background = (DrawingBrush)this.TryFindResource("WarningIcon");
                this.TextBlock_Title.Text = this.TryFindResource("MUI_SLInfo3").ToString();
                this.TextBlock_Info.Text = this.TryFindResource("MUI_QAInfo3").ToString();
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void window_StateChanged(object sender, EventArgs e)
        {
            // A maximize or any other non-minimized change is turned back into Normal, so the
            // window cannot be maximized.
            this.WindowState = this.WindowState == WindowState.Minimized ? WindowState.Minimized : WindowState.Normal;
        }
        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void button_Mini_Click(object sender, RoutedEventArgs e)
        {
            // The state handler is detached while the button minimizes the window and reattached
            // right after, so it does not run for this change.
            this.StateChanged -= this.window_StateChanged;
            this.WindowState = WindowState.Minimized;
            this.StateChanged += this.window_StateChanged;
        }

        private void window_Main_SourceInitialized(object sender, EventArgs e)
        {
            // The size recorded here becomes the fixed size that window_Main_SizeChanged restores
            // on every resize.
            WindowWidth = this.Width;
            WindowHeight = this.Height;
            this.SizeChanged += window_Main_SizeChanged;
        }

        private void window_Main_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Width = WindowWidth;
            this.Height = WindowHeight;
        }

        private void button_OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
