/*
 * Keeps one packed registry DWORD, BluelightState under the host's Quick Access path, in step with
 * an on/off radio button and a four-mode combo box, and sends that packed state to the admin
 * agent. Initialize reads the value, splits it into on/off, notification and mode, and builds both
 * controls. A user toggle or a new mode goes through radioBtn_RadioChanged, which repacks the
 * state with GenerateFeatureState and writes it to the agent's named pipe as command 7.
 * ProcessMessage reloads the controls from the registry on message 0x8002, and the
 * NotificationEnabled setter is the one place in this class that writes the value back.
 */
using QuickAccess;
using System;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TsDotNetLib;

namespace BluelightShield
{
    public class BluelightShield : IPlugin
    {
        private IQuickAccess _host;
        private int _pluginID;
        private bool _toastEnabled = true;
        private string _pluginName;
        private string _pluginDescription;

        private QuickAccess.RadioButton _radioBtn;
        private ComboBox _combobox;

        public BluelightShield()
        {
        }
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            //Handle Bluelight function.
            _radioBtn = _host.CreateQaStyleRadioButton();
            // A missing value gives 0, which means off, notifications off and mode 0. A stored 11
            // unpacks to on (bit 0), notifications on (bit 1) and mode 11 >> 2 = 2.
            int pluginState = Registry.CheckLM(_host.QuickAccessRegPath, "BluelightState", 0);
            _toastEnabled = ((pluginState & 2) >> 1) == 1;
            _radioBtn.IsChecked = (pluginState & 1) == 1;
            // The handler is attached after IsChecked is set, so restoring the saved state sends
            // nothing to the agent.
            _radioBtn.RadioChanged += radioBtn_RadioChanged;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            // Each item's Tag is its mode number as a string. With SelectedValuePath "Tag",
            // SelectedValue is that string, which radioBtn_RadioChanged and GenerateFeatureState
            // read.
            ComboBoxItem lowReduction = new ComboBoxItem()
            {
                Content = _host.GetStringByKey("MUI_BlueLight_LowReduction"),
                Tag = "0"
            };
            ComboBoxItem mediumReduction = new ComboBoxItem()
            {
                Content = _host.GetStringByKey("MUI_BlueLight_MediumReduction"),
                Tag = "1"
            };
            ComboBoxItem highReduction = new ComboBoxItem()
            {
                Content = _host.GetStringByKey("MUI_BlueLight_HighReduction"),
                Tag = "2"
            };
            ComboBoxItem longHourMode = new ComboBoxItem()
            {
                Content = _host.GetStringByKey("MUI_BlueLight_LongHourMode"),
                Tag = "3"
            };

            _combobox = new ComboBox()
            {
                Margin = new Thickness(0, 12, 0, 0),
                Style = (Style)_host.ResourceDict["QAComboBox"]
            };

            _combobox.Items.Add(lowReduction);
            _combobox.Items.Add(mediumReduction);
            _combobox.Items.Add(highReduction);
            _combobox.Items.Add(longHourMode);

            _combobox.VerticalAlignment = VerticalAlignment.Center;
            _combobox.SelectedValuePath = "Tag";
            _combobox.SelectedIndex = 0;
            _combobox.Focusable = false;
            _combobox.SelectedValue = (pluginState >> 2);
            // It is attached last, so the selection made during setup raises no command.
            _combobox.SelectionChanged += combobox_SelectionChanged;

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            TextBlock textBlockQABottom = new TextBlock()
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)_host.ResourceDict["BaseColorB"],
                FontFamily = (System.Windows.Media.FontFamily)(_host.ResourceDict["SubtitleFontFamily"]),
                FontSize = (double)(_host.ResourceDict["DefaultlFontSize"])
            };

            textBlockQABottom.Text = _host.GetStringByKey("MUI_BlueLight_ComboBox");

            stackPanel.Children.Add(textBlockQABottom);
            stackPanel.Children.Add(_combobox);

            _host.SetPluginCustomUI(_pluginID, stackPanel);

            return 0;
        }

        public int Release()
        {

            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case 0x8002u:
                    {
                        int pluginState = Registry.CheckLM(_host.QuickAccessRegPath, "BluelightState", 0);
                        _radioBtn.IsChecked = (pluginState & 1) == 1;
                        _toastEnabled = ((pluginState & 2) >> 1) == 1;
                        // SelectionChanged also fires on changes made by code, so the handler is
                        // detached while the stored mode is applied. Otherwise reloading would
                        // send the state straight back to the agent.
                        _combobox.SelectionChanged -= combobox_SelectionChanged;
                        _combobox.SelectedValue = (pluginState >> 2);
                        _combobox.SelectionChanged += combobox_SelectionChanged;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends the whole packed state, not just the part that changed, and also serves mode
        /// changes, with _radioBtn as sender. Connect waits up to 3000 ms on the calling thread. A
        /// timeout or any other exception, including a null SelectedValue, ends in the catch, which
        /// stops the animation and logs to file. Nothing is written to the registry here.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                var onoff = ((QuickAccess.RadioButton)sender).IsChecked ? "On" : "Off";
                var mode = String.Empty;
                // The mode name is used only in the tracking label. A value outside "0" to "3"
                // leaves it empty, but the command is still sent.
                switch (_combobox.SelectedValue.ToString())
                {
                    case "0": mode = "LowReduction"; break;
                    case "1": mode = "MediumReduction"; break;
                    case "2": mode = "HighReduction"; break;
                    case "3": mode = "LongHourMode"; break;
                }
                _host.SendTrackEvent(onoff, "FunctionControl", "BluelightShield, " + mode);
                _host.StartLoadingAnimation(_pluginID);
                using NamedPipeClientStream adminAgentPipe = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                adminAgentPipe.Connect(3000);
                uint featureState = GenerateFeatureState();
                // The write, the drain and the 100 ms pause run on a pool thread. The await then
                // resumes on the calling context, where the pipe is closed and the animation is
                // stopped.
                await Task.Run(() =>
                {
                    IPCMethods.SendCommandByNamedPipe(adminAgentPipe, 7, featureState);
                    adminAgentPipe.WaitForPipeDrain();
                    Thread.Sleep(100);
                    return true;
                });
                adminAgentPipe.Close();
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }

        }

        private void combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passes the radio button as sender so that the on/off part is read from it.
            radioBtn_RadioChanged(_radioBtn, e);
        }

        public string PluginName
        {
            get
            {
                // The getter returns this fixed name every time, so a value given to the setter is
                // never returned.
                _pluginName = "Bluelight Shield™";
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
                // Reads the string table on every get, so Initialize must have set _host first.
                _pluginDescription = _host.GetStringByKey("MUI_BlueLight_Info");
                return _pluginDescription;

            }
            set
            {
                _pluginDescription = value;
            }
        }
        public bool CanNotify
        {
            get { return true; }
        }
        public bool NotificationEnabled
        {
            get
            {
                return _toastEnabled;
            }
            set
            {
                // Writes only on a real change and stores all three parts, repacked from the
                // current controls. The agent gets no command here.
                if (_toastEnabled != value)
                {
                    _toastEnabled = value;
                    uint featureState = GenerateFeatureState();
                    Registry.SetValueLM(_host.QuickAccessRegPath, "BluelightState", featureState);
                }
            }
        }

        /// <summary>
        /// For example, mode Tag "2" with notifications on and the radio on gives 2 &lt;&lt; 2 = 8,
        /// then 8 | 2 = 10, then 10 | 1 = 11. It fails when the combo box has no selection.
        /// </summary>
        private uint GenerateFeatureState()
        {
            // bit 0 = on/off | bit 1 = notification | bits 2 and up = bluelight mode
            UInt32 featureState = (UInt32.Parse(_combobox.SelectedValue.ToString()) << 2);
            featureState = (_toastEnabled) ? (featureState | 2) : featureState;
            featureState = (_radioBtn.IsChecked) ? (featureState | 1) : featureState;
            return featureState;
        }
    }
}
