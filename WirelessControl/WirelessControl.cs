/*
 * Drives one wireless radio from a toggle button in the Quick Access host. Initialize creates the
 * button, registers it as the plugin's UI and reads the radio's current state from a local service
 * over a named pipe. Toggling the button sends a set command over a new pipe on a background task
 * and shows the host's error UI if the reply reports failure. Subclasses choose the radio through
 * RadioClassType and RadioName, which must be set before Initialize runs, and may override
 * ProcessMessagePlugin to react to window messages.
 */
using System;
using System.Reflection;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Windows;
using QuickAccess;
using TsDotNetLib;

namespace WirelessControl
{
    public class WirelessControl : IPlugin
    {
        /// <summary>
        /// Set by Initialize; the handlers and the PluginName getter all dereference it, so they
        /// need Initialize to have run first.
        /// </summary>
        protected IQuickAccess _host;
        protected int _pluginID;
        protected string _pluginName;
        protected string _pluginDescription;
        protected bool _toastEnabled;

        protected const int WM_APP = 0x8000;
        /// <summary>
        /// Selects the radio in every pipe command and is compared with wParam in subclass message
        /// handling.
        /// </summary>
        protected RadioClass _radio_class;
        protected string _radio_name;
        protected RadioButton _radioBtn;

        public int Initialize(IQuickAccess host, int pluginID)
        {

            // host is this resource's caller(RTM)
            _host = host;

            // unique id for this plug-in
            _pluginID = pluginID;

            // The control is handed to the host as this plugin's UI, and its RadioChanged handler
            // performs the actual set command.
            _radioBtn = _host.CreateQaStyleRadioButton();
            _radioBtn.RadioChanged += new RoutedEventHandler(radioBtn_RadioChanged);

            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            // The error text is registered up front so that the later ShowErrInfoUI calls have a
            // message to display.
            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));


            // The init result is the state read's result: 0 when the service reported success, 1
            // otherwise.
            return InitRadioStatus();
        }

        /// <summary>
        /// Asks the service for this radio's state and mirrors it on the button. Connect, I/O or
        /// parse exceptions are logged and give 1, and the button is left unchanged.
        /// </summary>
        public int InitRadioStatus()
        {
            bool bGetRadioStateSuccess = false;

            try
            {
                using (var pipeClient = new NamedPipeClientStream(".", "treadstone_local_service",
                                                                 PipeDirection.InOut))
                {
                    // Waits up to 3000 ms for the server; a timeout throws and lands in the catch
                    // below.
                    pipeClient.Connect(3000);

                    // Write a command to get radio state
                    IPCMethods.SendCommandByNamedPipe(pipeClient, 1, (int)_radio_class, 0);

                    // Read response
                    byte[] buff = new byte[512];
                    pipeClient.Read(buff, 0, buff.Length);

                    // Check success or not
                    byte[] successLengthBuff = new byte[4];
                    // Reply layout as parsed: byte 0 is skipped, bytes 1-4 hold the success
                    // field's length, and the success field starts at 5, followed by a 4-byte data
                    // length and the data. With a 1-byte success field, the data length is at
                    // bytes 6-9 and the data starts at byte 10.
                    Array.Copy(buff, 1, successLengthBuff, 0, 4);
                    int successLength = BitConverter.ToInt32(successLengthBuff, 0 );
                    byte[] successBuff = new byte[successLength];
                    Array.Copy(buff, 5, successBuff, 0, successLength);

                    // Only the success field's first byte is read, and any nonzero byte counts as
                    // true.
                    bGetRadioStateSuccess = BitConverter.ToBoolean(successBuff, 0);
                    if (bGetRadioStateSuccess)
                    {
                        byte[] dataLengthBuff = new byte[4];
                        Array.Copy(buff, 5 + successLength, dataLengthBuff, 0, 4);
                        int dataLength = BitConverter.ToInt32(dataLengthBuff, 0);
                        byte[] dataBuff = new byte[dataLength];
                        Array.Copy(buff, 5 + successLength + 4, dataBuff, 0, dataLength);

                        // A data value of 0 checks the button and any other value unchecks it, the
                        // same mapping the set command uses.
                        int enabled = BitConverter.ToInt32(dataBuff, 0);
                        _radioBtn.IsChecked = (enabled == 0);
                    }

                    pipeClient.Close();
                }
            }
            catch(Exception e)
            {
                Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name,
                             "An error occurred: " + e.Message);
            }

            return (bGetRadioStateSuccess ? 0 : 1);
        }

        public int Release()
        {
            return 0;
        }

        /// <summary>
        /// Hook for subclasses; the base ignores every message.
        /// </summary>
        public virtual void ProcessMessagePlugin(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {

        }

        /// <summary>
        /// Host entry point for window messages, which it forwards unchanged to the overridable
        /// hook.
        /// </summary>
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            ProcessMessagePlugin(hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Runs on each toggle. It reports the new state, shows a loading animation, sends the set
        /// command off the calling thread and shows the error UI on a failed reply. Being async
        /// void, it has no caller to rethrow to, so every exception is caught here.
        /// </summary>
        protected async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // hide any error messages
                _host.HideErrInfoUI(_pluginID);

                RadioButton btn = (RadioButton)sender;

                String btnStatus = btn.IsChecked ? "On" : "Off";

                // The tracking label drops the "MUI_" prefix, so the name key "MUI_3G" is reported
                // as "3G".
                _host.SendTrackEvent(btnStatus, "FunctionControl", _radio_name.Replace("MUI_", ""));

                _host.StartLoadingAnimation(_pluginID);


                // Only switching off is broadcast, and it is sent before the service acts. The
                // message carries this radio's class as wParam and 1 as lParam, which
                // WirelessControl3G's handler turns into an unchecked button for a matching class.
                if (!btn.IsChecked)
                {
                    // Notify other QA plugins that radio is getting off

                    IPCMethods.SendCommandByWindowMessage(null, "Quick Access ", IPCMethods.UICMD_RADIO_STATUS_CHANGE,
                                                          (uint)_radio_class, 1);
                }

                int ret = 0;
                // The state is copied before Task.Run so the background work reads a plain bool
                // instead of the button.
                var state = btn.IsChecked;

                ret = await Task.Run(() =>
                                   {
                                       using (var pipeClient = new NamedPipeClientStream(".", "treadstone_local_service",
                                                                                    PipeDirection.InOut)
                                              )
                                       {
                                           pipeClient.Connect(3000);

                                           // Write a command to set radio state
                                           IPCMethods.SendCommandByNamedPipe(pipeClient, 1, (int)_radio_class, 1, state ? 0 : 1);

                                           // Read response
                                           byte[] buff = new byte[512];
                                           pipeClient.Read(buff, 0, buff.Length);

                                           // Check success or not
                                           byte[] successLengthBuff = new byte[4];
                                           Array.Copy(buff, 1, successLengthBuff, 0, 4);
                                           int successLength = BitConverter.ToInt32(successLengthBuff, 0);
                                           byte[] successBuff = new byte[successLength];
                                           Array.Copy(buff, 5, successBuff, 0, successLength);

                                           // The set reply is judged only by its success field; no
                                           // data part is read.
                                           var bSetRadioSuccess = BitConverter.ToBoolean(successBuff, 0);

                                           // 0 means success and -1 means failure; the awaited
                                           // task returns this value to the outer ret.
                                           ret = (bSetRadioSuccess ? 0 : -1);

                                           pipeClient.Close();
                                       }

                                       return ret;
                                   });

                _host.StopLoadingAnimation(_pluginID);

                if (ret != 0)
                {
                    _host.ShowErrInfoUI(_pluginID);
                    Log.LogWrite(_host.Log, LogType.Error,
                                 "radioBtn_RadioChanged",
                                 "Failed to set radio state.");
                }
            }
            catch(Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.Error,
                             "radioBtn_RadioChanged",
                             "An error occurred: " + ex.Message);
                // This repeats the cleanup of the normal path, so a failed connect or a malformed
                // reply still stops the animation and shows the error.
                _host.StopLoadingAnimation(_pluginID);
                _host.ShowErrInfoUI(_pluginID);
            }
        }
      
        #region IPlugin

        /// <summary>
        /// Each read fetches the localized string for _radio_name from the host, overwriting any
        /// value assigned through the setter.
        /// </summary>
        public string PluginName
        {
            get { 
                _pluginName = _host.GetStringByKey(_radio_name);
                return _pluginName; 
            }
            set { _pluginName = value; }
        }

        public string PluginDescription
        {
            get {
                // The getter always returns null, discarding whatever the setter stored.
                _pluginDescription = null;

                return _pluginDescription;
            }
            set { _pluginDescription = value; }
        }

        public bool CanNotify
        {
            // Never offers notifications; NotificationEnabled only stores its flag.
            get { return false; }
        }

        public bool NotificationEnabled
        {
            get { return _toastEnabled; }
            set { _toastEnabled = value; }
        }

        public RadioClass RadioClassType
        {
            get { return _radio_class; }
            set { _radio_class = value; }
        }

        public string RadioName
        {
            get { return _radio_name; }
            set { _radio_name = value; }
        }

        #endregion
    }
}
