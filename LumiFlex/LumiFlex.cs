/*
 * Provides a host plugin that shows a toggle for the sunlight reading feature and keeps it in step
 * with a machine registry value. Initialize reads the value, asks the host for a radio button,
 * sets its state and hands it to the host. ProcessMessage re-reads the value when the host
 * forwards message 0x8002. Toggling the button does the work on a background task: turning off
 * sends a window message, turning on asks a service over a named pipe to launch an executable, and
 * the new state is then written to the registry. On failure the button is reverted and a localized
 * error is shown.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuickAccess;
using TsDotNetLib;
namespace LumiFlex
{
    public class LumiFlex : IPlugin
    {
        private IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;
        private RadioButton _radioBtn;
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;
            // An absent value reads as 0; 1 means on and 0 means off.
            int sunlightState = Registry.CheckLM(_host.QuickAccessRegPath, "SunlightReadingEnabled", 0);
            _radioBtn = _host.CreateQaStyleRadioButton();
            // Only 0 and 1 set the button; a stored 2 or higher leaves the button's default state
            // untouched.
            if (sunlightState < 2)
            {
                _radioBtn.IsChecked = (sunlightState == 1);
            }
            _radioBtn.RadioChanged += new RoutedEventHandler(radioBtn_RadioChanged);
            _host.SetPluginControllerUI(_pluginID, _radioBtn);
            return 0;
        }
        public int Release()
        {
            return 0;
        }
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Any other message is ignored.
            if (msg == 0x8002)
            {
                int sunlightState = Registry.CheckLM(_host.QuickAccessRegPath, "SunlightReadingEnabled", 0);
                if (sunlightState < 2)
                {
                    _radioBtn.IsChecked = (sunlightState == 1);
                    return;
                }
            }
        }
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                var radioBtn = (RadioButton)sender;
                // Both values are taken from the control here, so the worker lambda uses a plain
                // int instead of the control.
                string status = radioBtn.IsChecked ? "On" : "Off";
                _host.SendTrackEvent(status, "FunctionControl", "LumiFlex");
                _host.HideErrInfoUI(_pluginID);
                _host.StartLoadingAnimation(_pluginID);
                int state = radioBtn.IsChecked ? 1 : 0;
                bool rslt = false;
                // Task.Run keeps the pipe connect, which can block up to 3000 ms, and the sleep
                // off the UI thread.
                rslt = await Task.Run<bool>(() =>
                {
                    try
                    {
                        if (state == 0)
                        {
                            // On this path the result is whatever the window-message send reports.
                            rslt = IPCMethods.SendCommandByWindowMessage("SUNLIGHTREADING", "Quick Access Sunlight Reading", 0x10, 0, 0);
                        }
                        else
                        {
                            using var pipeClient = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                            // If the pipe is not available within 3000 ms, Connect throws and rslt
                            // stays false.
                            pipeClient.Connect(3000);
                            IPCMethods.SendCommandByNamedPipe(pipeClient, (uint)IPCAction.LaunchProcess, @"plugins\LumiFlex\SunlightReading.exe", 0x71L);
                            pipeClient.Close();
                            rslt = true;
                        }
                        // The registry is written only if the command step did not throw, so the
                        // off path stores 0 even when the send returned false.
                        Registry.SetValueLM(_host.QuickAccessRegPath, "SunlightReadingEnabled", Convert.ToUInt32(state));
                    }
                    catch { }
                    Thread.Sleep(100);
                    return rslt;
                });
                if (!rslt)
                {
                    // Flipping the button back leaves it showing the state that was in effect
                    // before the click.
                    radioBtn.IsChecked = !radioBtn.IsChecked;
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, System.Reflection.MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        public string PluginName
        {
            get
            {
                // The name is fetched again from the host string table on every read, so a value
                // assigned through the setter is replaced at the next get.
                _pluginName = _host.GetStringByKey("MUI_Sunlight");
                return _pluginName;
            }
            set
            {
                _pluginName = value;
            }
        }

        public string PluginDescription
        {
            get
            {
                _pluginDescription = _host.GetStringByKey("MUI_Sunlight_Info");
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }
        public bool CanNotify
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Assignments are ignored and the getter always returns false, in line with CanNotify.
        /// </summary>
        public bool NotificationEnabled
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
    }
}
