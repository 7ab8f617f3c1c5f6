/*
 * Offers Turn On and Not Now choices, shows the outcome in an InformationDialog and then closes
 * itself. Turn On sends a plugin command over a local named pipe and reads a short reply. A
 * positive reply also sends a window message, while any failure shows the warning dialog. The
 * "don't show" checkbox mirrors a bit of the SwitchLockState registry value in both directions.
 * Size and state handling match InformationDialog: the window keeps the size it had when its
 * native window was created and cannot be maximized.
 */
using System;
using System.IO.Pipes;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TsDotNetLib;

namespace SwitchLock
{
    public partial class SwitchLockWindow : Window
    {
        private double WindowHeight;
        private double WindowWidth;
        static string QA_REG_PATH = "Software\\OEM\\Quick Access";
        const string NAMEDPIPE_SERVICE_CCOMMAND = "QASvcCommand";

        public SwitchLockWindow()
        {
            this.InitializeComponent();
            string manufacturer_name = Registry.GetStringLM("SOFTWARE\\OEM\\Quick Access", "Manufacturer_Name");
            if(manufacturer_name == null)
            {
                manufacturer_name = "Alririo";
            }
            this.textblock_MainTitle.Text = this.textblock_MainTitle.Text.Replace("[Brand]", manufacturer_name);
            uint SwitchState = (uint)Registry.CheckLM(QA_REG_PATH, "SwitchLockState", 0u);
            // The checkbox is checked when bit value 4 of SwitchLockState is clear; with the
            // default 0 passed here, it starts checked.
            CheckBox_DontShow.IsChecked = (SwitchState & 4) == 0;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void window_StateChanged(object sender, EventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Minimized ? WindowState.Minimized : WindowState.Normal;
        }
        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void button_Mini_Click(object sender, RoutedEventArgs e)
        {
            this.StateChanged -= this.window_StateChanged;
            this.WindowState = WindowState.Minimized;
            this.StateChanged += this.window_StateChanged;
        }

        private void window_Main_SourceInitialized(object sender, EventArgs e)
        {
            WindowWidth = this.Width;
            WindowHeight = this.Height;
            this.SizeChanged += window_Main_SizeChanged;
        }

        private void window_Main_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Width = WindowWidth;
            this.Height = WindowHeight;
        }

        /// <summary>
        /// The loading overlay and its animation run while the pipe exchange is awaited. The result
        /// then picks the follow-up dialog, which is shown before this window closes.
        /// </summary>
        private async void button_TurnOn_Click(object sender, RoutedEventArgs e)
        {
            bool rslt;
            Border_Loading.Visibility = Visibility.Visible;
            Loading_Namepipe.Start();

            using NamedPipeClientStream client = new NamedPipeClientStream(".", "treadstone_qa_service", System.IO.Pipes.PipeDirection.InOut);
            try
            {
                // Connect throws if the pipe cannot be reached within 3000 ms; that lands in the
                // catch and counts as failure.
                client.Connect(3000);
                // Sending and the blocking read run on a thread-pool thread, so the UI and the
                // loading animation stay responsive during the await.
                Task<bool> worker = Task.Run(() =>
                {
                    IPCMethods.SendCommandByNamedPipe(client, (uint)IPCAction.InvokePlugin, new object[] { 1 });
                    client.WaitForPipeDrain();
                    byte[] InputBuf = new byte[8];
                    client.Read(InputBuf, 0, InputBuf.Length);
                    // The reply is read into 8 bytes, and the result is the byte at index 5: any
                    // non-zero value means success.
                    return Convert.ToBoolean(InputBuf[5]);
                });

                rslt = await worker;
            }
            catch (Exception)
            {
                rslt = false;
            }
            client.Close();

            InformationDialog dialog;
            // On failure the warning dialog is shown; on success a window message is sent first
            // and the plain check dialog follows.
            if (!rslt)
            {
                dialog = new InformationDialog(InfoDialogStyle.WarningInfo);
            }
            else
            {
                IPCMethods.SendCommandByWindowMessage(null, "Quick Access ", 0x8003, 0, 0);
                dialog = new InformationDialog(InfoDialogStyle.CheckInfo);
            }
            dialog.Show();
            this.Close();
        }

        private void button_NotNow_Click(object sender, RoutedEventArgs e)
        {
            // Not Now shows the same warning dialog that a failed Turn On shows.
            InformationDialog dialog = new InformationDialog(InfoDialogStyle.WarningInfo);
            dialog.Show();
            this.Close();
        }

        private void CheckBox_DontShow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This read-modify-write keeps the other bits: 5 with the box checked becomes 1,
                // and 0 with the box unchecked becomes 4.
                uint SwitchState = (uint)Registry.CheckLM(QA_REG_PATH, "SwitchLockState", 0u);
                if (CheckBox_DontShow.IsChecked == false)
                {
                    SwitchState |= 4;
                }
                else
                {
                    SwitchState &= ~(uint)4;
                }
                // Any registry error is swallowed, so the stored value can stay unchanged while
                // the checkbox shows the new state.
                Registry.SetValueLM(QA_REG_PATH, "SwitchLockState", SwitchState);
            }
            catch
            {
            }
        }

        private void window_Main_Loaded(object sender, RoutedEventArgs e)
        {
            // Once loaded, the window no longer stays above other windows.
            this.Topmost = false;
        }
    }
}
