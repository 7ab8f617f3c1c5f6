/*
 * A plugin for the QuickAccess host that shows an on/off switch for camera flip and stores its
 * state as a 0/1 registry value named CameraFlipState under the host's registry path. Initialize
 * must run first: it keeps the host and plugin ID that every later member uses, reads the stored
 * value into the switch, and builds a read-only panel naming the function and its key combination.
 * Toggling the switch sends a track event, writes the new value on a worker thread behind a
 * loading animation, and flips the switch back if anything throws.
 */
using QuickAccess;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Threading;
using System.Windows.Interop;
using TsDotNetLib;

namespace CameraFlip
{
    public class CameraFlip : IPlugin
    {
        // 实例化quickAccess程序接口
        private IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;

        private QuickAccess.RadioButton _radioBtn;

        private TextBox _shortcutTextBox1; // 相机翻转快捷键显示
        private TextBox _shortcutTextBox2; // 相机翻转热键显示

        /// <summary>
        /// Returns 0 once the controller switch and custom panel have both been handed to the host.
        /// </summary>
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            int State = TsDotNetLib.Registry.CheckLM(_host.QuickAccessRegPath, "CameraFlipState", 0u);

            _radioBtn = _host.CreateQaStyleRadioButton();
            // Only a stored value of 1 turns the switch on; any other value leaves it off.
            _radioBtn.IsChecked = State == 1;
            // The handler is attached after the initial IsChecked is set, so any change event
            // raised by that assignment does not reach the handler and write the startup state
            // back.
            _radioBtn.RadioChanged += radioBtn_RadioChanged;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Vertical;

            TextBlock prompt1 = new TextBlock()
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)_host.ResourceDict["BaseColorB"],
                FontFamily = (FontFamily)_host.ResourceDict["SubtitleFontFamily"],
                FontSize = (double)_host.ResourceDict["DefaultlFontSize"],
                // 选择快捷键组合
                Text = _host.GetStringByKey("MUI_SelectFuncBelow"),
            };

            _shortcutTextBox1 = new TextBox()
            {
                Margin = new Thickness(0, 12, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsReadOnly = true,
                Style = (Style)_host.ResourceDict["QATextBox"],
                // 相机翻转
                Text = _host.GetStringByKey("MUI_CameraControl_FlipCamera"),
            };

            TextBlock prompt2 = new TextBlock()
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)_host.ResourceDict["BaseColorB"],
                FontFamily = (FontFamily)_host.ResourceDict["SubtitleFontFamily"],
                FontSize = (double)_host.ResourceDict["DefaultlFontSize"],
                Margin = new Thickness(0, 20, 0, 0),
                // 快捷键
                Text = _host.GetStringByKey("MUI_CameraControl_Key"),
            };

            // The key combination shown here is a fixed literal, not a localized string, and
            // nothing in this class listens for it.
            _shortcutTextBox2 = new TextBox()
            {
                Margin = new Thickness(0, 12, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsReadOnly = true,
                Style = (Style)_host.ResourceDict["QATextBox"],
                Text = "Ctrl + F3",
            };


            stackPanel.Children.Add(prompt1);
            stackPanel.Children.Add(_shortcutTextBox1);
            stackPanel.Children.Add(prompt2);
            stackPanel.Children.Add(_shortcutTextBox2);

            _host.SetPluginCustomUI(_pluginID, stackPanel);
            return 0;
        }
        /// <summary>
        /// Nothing is released; the method always reports 0.
        /// </summary>
        public int Release()
        {
            return 0;
        }
        /// <summary>
        /// Window messages from the host are ignored.
        /// </summary>
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
        }

        /// <summary>
        /// Exceptions are caught inside because an async void method has no caller that could
        /// observe them.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                QuickAccess.RadioButton radioBtn = (QuickAccess.RadioButton)sender;
                string status = radioBtn.IsChecked ? "On" : "Off";
                _host.SendTrackEvent(status, "FunctionControl", "CameraFlip, ");

                _host.StartLoadingAnimation(_pluginID);

                uint state = radioBtn.IsChecked ? 1u : 0u;
                bool rslt = true;

                // The registry write runs on a worker thread so the UI thread keeps drawing the
                // loading animation.
                rslt = await Task.Run(() =>
                {
                    TsDotNetLib.Registry.SetValueLM(_host.QuickAccessRegPath, "CameraFlipState", state);
                    // The pause keeps the loading animation on screen for at least 100 ms per
                    // toggle.
                    Thread.Sleep(100);

                    return rslt;
                });

                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                // The switch already shows the new state, so inverting it restores the position
                // that matches the value last stored.
                _radioBtn.IsChecked = !_radioBtn.IsChecked;
                _host.StopLoadingAnimation(_pluginID);
                TsDotNetLib.Log.LogWrite(_host.Log, TsDotNetLib.LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        public string PluginName
        {
            get
            {
                // The localized name is fetched on every read, so a value assigned through the
                // setter is overwritten by the next get.
                _pluginName = _host.GetStringByKey("MUI_CameraControl");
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
                // Like the name, the description is re-fetched on every read, replacing any
                // assigned value.
                _pluginDescription = _host.GetStringByKey("MUI_CameraControl_Info");
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }

        /// <summary>
        /// The plugin never offers notifications.
        /// </summary>
        public bool CanNotify
        {
            get
            {
                return false;
            }
        }

        public bool NotificationEnabled
        {
            get
            {
                return false;
            }
            // Assignments are discarded; the getter always returns false.
            set
            {
            }
        }


    }
}
