/*
 * Runs a quick-access plugin that shows one radio button for a silent mode setting and keeps it in
 * step with a local service over the named pipe "treadstone_qa_service". Initialize stores the
 * host and plugin id, builds and registers the button, hooks its change handler, then reads the
 * current state; host message 0x8002 repeats that read. Toggling the button sends the new state as
 * a command and reports a failed reply through the host's error UI. Each pipe exchange starts the
 * host's loading animation first and stops it on success or exception.
 */
using QuickAccess;
using System;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TsDotNetLib;

namespace SilentMode
{

    public class SilentMode : IPlugin
    {
        protected const string QUICKACCESS_REG_PATH = @"SOFTWARE\OEM\Quick Access";
        protected const string SILENTMODE_REG_VALUE = "SilentMode";
        const string REG_VALUE_PLATFORM = "Platform";


        IQuickAccess _host;
        int _pluginID;
        string _pluginName;
        string _pluginDescription;
        RadioButton _radioBtn = null;

        /// <summary>
        /// The button must be created and handed to the host before InitialUIState runs, because
        /// that method writes the button's IsChecked from the service reply; the method returns 0
        /// on every path.
        /// </summary>
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;
            _radioBtn = _host.CreateQaStyleRadioButton();
            _radioBtn.RadioChanged += radioBtn_RadioChanged;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);
            InitialUIState();
            return 0;
        }

        public int Release()
        {
            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == 0x8002)
            {
                InitialUIState(); // Will reset UI state
            }
        }

        /// <summary>
        /// Connect waits up to 3000 ms; a timeout, a pipe failure or a host call failure lands in
        /// the catch, which shows the same error text as a bad reply and logs the message.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                _host.HideErrInfoUI(_pluginID); // Clear error message 

                // The tracked event reports the sender's state, while the command below reads the
                // stored _radioBtn field.
                var onOrOff = ((RadioButton)sender).IsChecked ? "On" : "Off";
                _host.SendTrackEvent(onOrOff, "FunctionControl", SilentMode.SILENTMODE_REG_VALUE);
                _host.StartLoadingAnimation(_pluginID);

                using NamedPipeClientStream client_stream = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                client_stream.Connect(3000);
                // The state is packed into bits 16 and up with 7 in the low bits: checked gives (2
                // << 16) | 7 = 131079, unchecked gives 7.
                long input = ((_radioBtn.IsChecked ? 2 : 0) << 16) | 7;
                var result = await Task.Run(() =>
                {


                    // The blocking send, drain, read and the one second sleep run on a worker
                    // thread so the UI thread is not held while the handler awaits.
                    IPCMethods.SendCommandByNamedPipe(client_stream, 13, input);
                    client_stream.WaitForPipeDrain();
                    // The reply is read as 9 bytes with the status taken as an Int32 starting at
                    // byte 5.
                    byte[] buffer = new byte[9];
                    client_stream.Read(buffer, 0, buffer.Length);
                    Thread.Sleep(1000);
                    return BitConverter.ToInt32(buffer, 5);
                });
                // Only the low 8 bits of the status are tested; any nonzero value there is treated
                // as an error.
                if ((result & 0xFF) != 0)
                {
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }
                client_stream.Close();

                _host.StopLoadingAnimation(_pluginID);

                

            }
            catch (Exception ex)
            {
                _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                _host.ShowErrInfoUI(_pluginID);
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.FILE, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// The getter reloads the text from the host on every read, so a value given to the setter
        /// is replaced at the next get.
        /// </summary>
        public string PluginName
        {
            get
            {
                _pluginName = _host.GetStringByKey("MUI_SilentMode");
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
                _pluginDescription = _host.GetStringByKey("MUI_SilentModeNote");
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
        /// Starts true and is only stored and returned here, while CanNotify always reports false.
        /// </summary>
        private bool _toastEnabled = true;
        public bool NotificationEnabled
        {
            get
            {
                return _toastEnabled;
            }
            set
            {
                _toastEnabled = value;
            }
        }

        public enum PLATFORM { Notebook, Desktop };

        private async void InitialUIState()
        {
            try
            {
                _host.HideErrInfoUI(_pluginID); // Clear error message 
                _host.StartLoadingAnimation(_pluginID);

                // The pipe query runs only when the Platform check does not return 1 and the
                // SilentMode check returns 1; otherwise the animation is just stopped.
                if (Registry.CheckLM(QUICKACCESS_REG_PATH, REG_VALUE_PLATFORM, (UInt32)PLATFORM.Notebook) != 1
                    && Registry.CheckLM(QUICKACCESS_REG_PATH, SILENTMODE_REG_VALUE, 0) == 1)
                {
                    using NamedPipeClientStream client_stream = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                    client_stream.Connect(3000);
                    int input = 519;
                    Int64 result = await Task.Run(() =>
                    {
                        IPCMethods.SendCommandByNamedPipe(client_stream, 14, input);
                        client_stream.WaitForPipeDrain();
                        // This reply is 13 bytes, and the result is an Int64 read from byte 5.
                        byte[] buffer = new byte[13];
                        client_stream.Read(buffer, 0, buffer.Length);
                        return BitConverter.ToInt64(buffer, 5);
                    });
                    //0~7bit is error code
                    if ((result & 0xFF) == 0)
                    {
                        // For example a result of 0x200 has error byte 0 and state byte 2, so the
                        // button becomes checked; any other state byte unchecks it.
                        _radioBtn.IsChecked = ((result >> 8) & 0xFF) == 2; // [8bit-15bit]
                    }
                    else
                    {
                        _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                        _host.ShowErrInfoUI(_pluginID);
                    }
                    client_stream.Close();
                }
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                // Unlike the toggle handler, this catch shows no error message and only logs it.
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.FILE, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

    }
}
