/*
 * Runs a host plugin with an on/off radio button, whose state is stored in the registry value
 * "CameraControlState" under the host's QuickAccess path, and a panel that pairs a function
 * dropdown with a read-only shortcut display. Initialize must run first, because it stores the
 * host and ID that every other member uses, loads the saved state and wires both event handlers.
 * Toggling the button writes the new state on a worker thread while the host shows a loading
 * animation. The message the code treats as a settings change reloads the state, so the button
 * follows changes made elsewhere.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TsDotNetLib;
using QuickAccess;

namespace CameraControl
{
    // Camera control plugin

    public class CameraControl : IPlugin
    {
        /// <summary>
        /// Set by Initialize; every other member dereferences it, so none of them may run before
        /// Initialize.
        /// </summary>
        private IQuickAccess _host = null;
        private int _pluginID = 0;

        private string _pluginName = null;
        private string _pluginDescription = null;

        private QuickAccess.RadioButton _radioBtn = null;
        private TextBox _shortcutTextBox = null;
        #region IPlugin Inteface
        /// <summary>
        /// Builds the status button and the custom panel, hands both to the host under pluginID,
        /// and returns 0.
        /// </summary>
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            // Read persisted on/off state from registry
            int savedState = Registry.CheckLM(_host.QuickAccessRegPath, "CameraControlState", 0u);

            _radioBtn = _host.CreateQaStyleRadioButton();
            // A stored value of 1 means on; any other value reads as off. The checked state is set
            // before the handler is attached, so loading it does not run radioBtn_RadioChanged or
            // write the registry again.
            _radioBtn.IsChecked = (savedState == 1);
            _radioBtn.RadioChanged += radioBtn_RadioChanged;

            // Status button — on/off toggle only
            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            // ---- Custom UI: function selector + shortcut display ----

            // Container panel
            StackPanel panel = new StackPanel();
            panel.Orientation = Orientation.Vertical;

            // Function label
            TextBlock funcLabel = new TextBlock();
            funcLabel.TextWrapping = TextWrapping.Wrap;
            funcLabel.VerticalAlignment = VerticalAlignment.Center;
            funcLabel.Foreground = (System.Windows.Media.Brush)_host.ResourceDict["BaseColorB"];
            funcLabel.FontFamily = (System.Windows.Media.FontFamily)_host.ResourceDict["SubtitleFontFamily"];
            funcLabel.FontSize = (double)_host.ResourceDict["DefaultlFontSize"];
            funcLabel.Text = _host.GetStringByKey("MUI_SelectFuncBelow");

            // Function dropdown — QA-styled ComboBox
            ComboBox funcComboBox = new ComboBox();
            funcComboBox.Margin = new Thickness(0, 12, 0, 0);
            funcComboBox.Style = (Style)_host.ResourceDict["QAComboBox"];
            ComboBoxItem rotateItem = new ComboBoxItem();
            rotateItem.Content = _host.GetStringByKey("MUI_CameraControl_RotateCamera");
            // Tag holds the function index. With SelectedValuePath set to "Tag", SelectedValue
            // returns this number to the selection handler.
            rotateItem.Tag = 0;
            ComboBoxItem flipItem = new ComboBoxItem();
            flipItem.Content = _host.GetStringByKey("MUI_CameraControl_FlipCamera");
            flipItem.Tag = 1;
            funcComboBox.Items.Add(rotateItem);
            funcComboBox.Items.Add(flipItem);
            funcComboBox.VerticalAlignment = VerticalAlignment.Center;
            funcComboBox.SelectedValuePath = "Tag";
            // The handler is attached after this line, so it does not run here. The default
            // shortcut text given below matches index 0.
            funcComboBox.SelectedIndex = 0;
            funcComboBox.Focusable = false;
            funcComboBox.SelectionChanged += funcComboBox_SelectionChanged;

            // Shortcut label
            TextBlock keyLabel = new TextBlock();
            keyLabel.TextWrapping = TextWrapping.Wrap;
            keyLabel.VerticalAlignment = VerticalAlignment.Center;
            keyLabel.Foreground = (System.Windows.Media.Brush)_host.ResourceDict["BaseColorB"];
            keyLabel.FontFamily = (System.Windows.Media.FontFamily)_host.ResourceDict["SubtitleFontFamily"];
            keyLabel.FontSize = (double)_host.ResourceDict["DefaultlFontSize"];
            keyLabel.Margin = new Thickness(0, 20, 0, 0);
            keyLabel.Text = _host.GetStringByKey("MUI_CameraControl_Key");

            // Shortcut read-only display — QA-styled TextBox
            _shortcutTextBox = new TextBox();
            _shortcutTextBox.Margin = new Thickness(0, 12, 0, 0);
            _shortcutTextBox.VerticalAlignment = VerticalAlignment.Center;
            _shortcutTextBox.IsReadOnly = true;
            _shortcutTextBox.Style = (Style)_host.ResourceDict["QATextBox"];
            _shortcutTextBox.Text = "Ctrl + F2";

            panel.Children.Add(funcLabel);
            panel.Children.Add(funcComboBox);
            panel.Children.Add(keyLabel);
            panel.Children.Add(_shortcutTextBox);

            _host.SetPluginCustomUI(_pluginID, panel);
            return 0;
        }

        /// <summary>
        /// Frees nothing and unsubscribes no handlers; it only returns 0.
        /// </summary>
        public int Release()
        {
            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // React to settings changed
            if (msg == 0x8002)
            {
                // Reads the same registry value that Initialize reads, so the button matches the
                // value written by any other writer.
                int savedState = Registry.CheckLM(_host.QuickAccessRegPath, "CameraControlState", 0u);
                _radioBtn.IsChecked = (savedState == 1);
            }
        }

        public string PluginName
        {
            set { _pluginName = value; }
            get
            {
                // The getter fetches the localized string on every read and overwrites whatever
                // the setter stored.
                _pluginName = _host.GetStringByKey("MUI_CameraControl");
                return _pluginName;
            }
        }

        public string PluginDescription
        {
            set { _pluginDescription = value; }
            get
            {
                _pluginDescription = _host.GetStringByKey("MUI_CameraControl_Info");
                return _pluginDescription;
            }
        }

        /// <summary>
        /// Notifications stay off: NotificationEnabled always reads false and ignores writes.
        /// </summary>
        public bool CanNotify { get { return false; } }
        public bool NotificationEnabled
        {
            get { return false; }
            set { }
        }
        #endregion

        #region Message Callback (Event Handler)
        private async void radioBtn_RadioChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                QuickAccess.RadioButton btn = (QuickAccess.RadioButton)sender;
                // The tracked action name is "On" or "Off", depending on the new checked state.
                string actionName = btn.IsChecked == true ? "On" : "Off";
                _host.SendTrackEvent(actionName, "FunctionControl", "CameraControl, ");

                _host.StartLoadingAnimation(_pluginID);

                // IsChecked is nullable; anything other than true, including null, maps to 0.
                uint state = (uint)(btn.IsChecked == true ? 1 : 0);
                bool rslt = true;
                // The registry write runs off the UI thread so the UI stays responsive. The lambda
                // returns the captured rslt, so the awaited value stays true.
                rslt = await Task.Run(() =>
                {
                    // Persist state
                    Registry.SetValueLM(_host.QuickAccessRegPath, "CameraControlState", state);
                    // Adds a 100 ms delay before the animation is stopped.
                    Thread.Sleep(100);
                    return rslt;
                });
                // After the await, code resumes on the UI context, so the host animation call runs
                // on the original thread.
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                // Also stops the animation when the write fails, so it does not keep running after
                // an exception.
                _host.StopLoadingAnimation(_pluginID);
                _host.Log.LogWrite(LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        private void funcComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = (ComboBox)sender;
            // Casts the Tag number: 0 shows Ctrl + F2, and any other value, which here is 1, shows
            // Ctrl + F3.
            if ((int)combo.SelectedValue == 0)
                _shortcutTextBox.Text = "Ctrl + F2";
            else
                _shortcutTextBox.Text = "Ctrl + F3";
        }
        #endregion
    }
}
