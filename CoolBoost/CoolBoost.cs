/*
 * Backs a Quick Access plugin that shows one radio button for a fan boost setting and keeps it in
 * step with a local service reached over a named pipe. Initialize reads the BIOS version from the
 * registry to decide whether an extra command must come before each toggle, then creates the
 * button and loads its state. InitialUIState runs at start and on each refresh message; it queries
 * the service and sets the button. Toggling the button sends the new state and shows the host's
 * error panel when the reply's low byte is not zero. Both paths share the host, plugin ID and
 * button, and wrap each request in the host's loading animation.
 */
namespace CoolBoost
{
    using System;
    using TsDotNetLib;
    using System.Reflection;
    using System.Windows;
    using QuickAccess;
    using System.IO.Pipes;
    using System.Threading.Tasks;

    public class CoolBoost : IPlugin
    {
        public enum PLATFORM
        {
            Notebook = 0,
            Desktop = 1
        }

        // The key stores COOLBOOST mapping, as HKLM
        protected const string QUICKACCESS_REG_PATH = @"SOFTWARE\OEM\Quick Access";
        /// <summary>
        /// One name serves as the registry value checked in InitialUIState and as the label of the
        /// tracking event sent on each toggle.
        /// </summary>
        protected const string COOLBOOST_REG_VALUE = "CoolBoost";
        private const string REG_VALUE_PLATFORM = "Platform";

        private IQuickAccess _host = null;
        private int _pluginID = 0;
        private string _pluginName = string.Empty;
        private string _pluginDescription = string.Empty;
        private bool _toast_enabled = true;
        private const string REG_VALUE_BIOS_VERSION = "BIOS_Version";
        /// <summary>
        /// Set only in Initialize; when true, every toggle first sends the extra command with code
        /// 20 before the on/off command.
        /// </summary>
        bool is_bios_larger_equal_2_62 = false;
        RadioButton _radioBtn;

        public int Initialize(IQuickAccess host, int pluginID)
        {
              _host = host;
              _pluginID = pluginID;
            // A missing value leaves the flag false, so the extra command is skipped.
            string BIOS_Version = TsDotNetLib.Registry.GetStringLM(_host.QuickAccessRegPath,REG_VALUE_BIOS_VERSION);
            if (BIOS_Version!=null)
            {
                // Only a two-part version counts: "2.62" gives major 2, minor 62 and sets the
                // flag, "3.0" sets it, while "2.61" or "2.62.1" leave it false.
                string[] bios_versions = BIOS_Version.Split('.');
                if (bios_versions.Length == 2)
                {
                    int major_version = int.Parse(bios_versions[0]);
                    int minor_version = int.Parse(bios_versions[1]);
                    if (major_version>2)
                    {
                        is_bios_larger_equal_2_62 = true;
                    }
                    else if (major_version==2&&minor_version>=62)
                    {
                        is_bios_larger_equal_2_62 = true;
                    }
                }
            }


            // The button must exist before InitialUIState, which writes its IsChecked.
            _radioBtn = _host.CreateQaStyleRadioButton();
            _radioBtn.RadioChanged += radioBtn_RadioChanged;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);
            // InitialUIState is async void, so Initialize returns 0 before the pipe query ends.
            InitialUIState();
            return 0;
        }

        public int Release()
        {


            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            const int UICMD_REFRESH_CONTROLS = 0x8002;

            switch (msg)
            {
                // Only this message re-reads the state from the service; every other message is
                // ignored.
                case UICMD_REFRESH_CONTROLS:
                    {
                        InitialUIState();
                    }

                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// As an async void handler, every failure must be caught here, because none can reach the
        /// caller; the outer catch shows the error panel and stops the animation.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                _host.HideErrInfoUI(_pluginID);

                string track_value = ((RadioButton)sender).IsChecked ? "On":"Off";
                _host.SendTrackEvent(track_value, "FunctionControl", COOLBOOST_REG_VALUE);

                _host.StartLoadingAnimation(_pluginID);
                using NamedPipeClientStream client_stream = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);

                // Throws after 3000 ms if the service is not listening, which lands in the outer
                // catch.
                client_stream.Connect(3000);
                // A failure in this step is only logged, and the on/off command below is still
                // sent.
                if (is_bios_larger_equal_2_62)
                {
                    try
                    {              
                        long input_auto = 0x00410009;
                        int result_auto = await Task.Run(() => {
                            IPCMethods.SendCommandByNamedPipe(client_stream, 20, input_auto);
                            client_stream.WaitForPipeDrain();
                            byte[] bytes = new byte[9];
                            // The reply is read as 9 bytes, and bytes 5 to 8 form the Int32 whose
                            // low byte is the status.
                            client_stream.Read(bytes, 0, bytes.Length);
                            return BitConverter.ToInt32(bytes, 5);
                        });
                        if ((result_auto & 0xFF) != 0)
                        {
                            TsDotNetLib.Log.LogWrite(_host.Log, TsDotNetLib.LogType.FILE, MethodBase.GetCurrentMethod().Name
                                            , "Set fan control to auto: Failed(0x" + result_auto.ToString("X8") + ")");
                        }
                        else
                        {
                            TsDotNetLib.Log.LogWrite(_host.Log, TsDotNetLib.LogType.FILE, MethodBase.GetCurrentMethod().Name
                                                    , "Set fan control to auto: Succeeded");
                        }
                    }
                    catch (Exception ex_auto)
                    {
                        TsDotNetLib.Log.LogWrite(_host.Log, TsDotNetLib.LogType.ERROR, MethodBase.GetCurrentMethod().Name
                                                    , "An error occurred while set fan group to auto: " + ex_auto.Message);
                    }

                   
                        
                }

                // The on/off state goes in bit 16: checked gives 0x00010007, unchecked gives
                // 0x00000007.
                long input = 0x07 | ((_radioBtn.IsChecked ? 1 : 0) << 16);
                int result = await Task.Run(() => {
                    IPCMethods.SendCommandByNamedPipe(client_stream, 13, input);
                    client_stream.WaitForPipeDrain();
                    byte[] bytes = new byte[9];
                    client_stream.Read(bytes, 0, bytes.Length);
                    // The wait runs on the pool thread, so the loading animation stays up about
                    // one second longer without blocking the UI.
                    System.Threading.Thread.Sleep(1000);
                    return BitConverter.ToInt32(bytes, 5);
                });
                // A nonzero low byte in the reply shows the error, but the button keeps the state
                // the user picked.
                if ((result & 0xFF) != 0x00)
                {
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }
                // The stream is closed here before the animation stops; the using declaration
                // disposes it again when the method exits.
                client_stream.Close();
                _host.StopLoadingAnimation(_pluginID);

            }
            catch (Exception ex)
            {
                _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                _host.ShowErrInfoUI(_pluginID);
                _host.StopLoadingAnimation(_pluginID);
                TsDotNetLib.Log.LogWrite(_host.Log, TsDotNetLib.LogType.ERROR, MethodBase.GetCurrentMethod().Name
                                            , "An error occurred: " + ex.Message);
            }
        }

        public string PluginName
        {
            get
            {
                // The getter reloads the localized string on each read, replacing any value given
                // through the setter.
                _pluginName = _host.GetStringByKey("MUI_FanTable");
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
                _pluginDescription = _host.GetStringByKey("MUI_FanTable_Info");
                return _pluginDescription;
            }

            set
            {
                _pluginDescription = value;
            }
        }

        /// <summary>
        /// Parses a hex colour with or without '#'; a length other than 3, 4, 6 or 8 leaves opaque
        /// black, and a non-hex digit makes Byte.Parse throw.
        /// </summary>
        public static System.Windows.Media.Color ColorFromString(string htmlColor)
        {
            htmlColor = htmlColor.Replace("#", "");

            byte a = 255;
            byte r = 0;
            byte g = 0;
            byte b = 0;

            switch (htmlColor.Length)
            {
                case 3:
                    {
                        // Short forms double each digit by multiplying by 0x11: "#F80" gives r
                        // 0xFF, g 0x88, b 0x00.
                        r = (byte)(0x11 * Byte.Parse(htmlColor.Substring(0, 1), System.Globalization.NumberStyles.HexNumber));
                        g = (byte)(0x11 * Byte.Parse(htmlColor.Substring(1, 1), System.Globalization.NumberStyles.HexNumber));
                        b = (byte)(0x11 * Byte.Parse(htmlColor.Substring(2, 1), System.Globalization.NumberStyles.HexNumber));

                        break;
                    }

                case 4:
                    {
                        a = (byte)(0x11 * Byte.Parse(htmlColor.Substring(0, 1), System.Globalization.NumberStyles.HexNumber));
                        r = (byte)(0x11 * Byte.Parse(htmlColor.Substring(1, 1), System.Globalization.NumberStyles.HexNumber));
                        g = (byte)(0x11 * Byte.Parse(htmlColor.Substring(2, 1), System.Globalization.NumberStyles.HexNumber));
                        b = (byte)(0x11 * Byte.Parse(htmlColor.Substring(3, 1), System.Globalization.NumberStyles.HexNumber));

                        break;
                    }

                case 6:
                    {
                        r = Byte.Parse(htmlColor.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        g = Byte.Parse(htmlColor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        b = Byte.Parse(htmlColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

                        break;
                    }

                // The eight-digit form takes alpha first, as AARRGGBB.
                case 8:
                    {
                        a = Byte.Parse(htmlColor.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        r = Byte.Parse(htmlColor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                        g = Byte.Parse(htmlColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                        b = Byte.Parse(htmlColor.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);

                        break;
                    }
            }

            return System.Windows.Media.Color.FromArgb(a, r, g, b);
        }
        /// <summary>
        /// Reads the current state from the service and sets the button, or shows the error panel
        /// if the reply reports a failure.
        /// </summary>
        private async void InitialUIState()
        {
            try
            {
                _host.HideErrInfoUI(_pluginID);
                _host.StartLoadingAnimation(_pluginID);
                // The pipe is queried only when the Platform check against Notebook does not
                // return 1 and the CoolBoost check against 0 returns 1; otherwise the button is
                // left as it is.
                if (TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, REG_VALUE_PLATFORM, (uint)PLATFORM.Notebook) != 1 && TsDotNetLib.Registry.CheckLM(QUICKACCESS_REG_PATH, COOLBOOST_REG_VALUE, 0) == 1)
                {
                    using NamedPipeClientStream client_stream = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                    client_stream.Connect(3000);

                    int input = 519;

                    long result = await Task.Run(() => {
                        IPCMethods.SendCommandByNamedPipe(client_stream, 14, input);

                        client_stream.WaitForPipeDrain();
                        // This reply is 13 bytes, and bytes 5 to 12 are read as an Int64.
                        byte[] bytes = new byte[13];
                        client_stream.Read(bytes, 0, bytes.Length);

                        return BitConverter.ToInt64(bytes, 5);
                    });

                    // The low byte is the status and the next byte is the state: 0x0100 gives
                    // status 0 and state 1, so the button is checked.
                    if ((result & 0xFF) == 0x00)
                    {
                        _radioBtn.IsChecked = ((result & 0xFF00) >> 8) == 1;
                    }
                    else
                    {
                        _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                        _host.ShowErrInfoUI(_pluginID);
                    }
                    client_stream.Close();
                }
                // Reached on both branches, so the animation stops whether or not the pipe was
                // used.
                _host.StopLoadingAnimation(_pluginID);

            }
            catch (Exception ex)
            {
                // Unlike the toggle handler, a failure here is only logged and the error panel is
                // not shown.
                _host.StopLoadingAnimation(_pluginID);
                TsDotNetLib.Log.LogWrite(_host.Log, TsDotNetLib.LogType.ERROR, MethodBase.GetCurrentMethod().Name
                                            , "An error occurred: " + ex.Message);
            }
        }
        /// <summary>
        /// Always false; the plugin never raises notifications, and NotificationEnabled only stores
        /// the flag it is given.
        /// </summary>
        public bool CanNotify { get { return false; } }
        public bool NotificationEnabled { get { return _toast_enabled; } set { _toast_enabled = value; } }
    }
}
