// Stand-in for the Quick Access program (not part of this project): one window, titled "Quick Access ", that
// loads the plug-ins from plugins\<Name>\<Name>.dll beside it, shows each one's name, controls, error text and
// busy state, a notification check box for each plug-in that can notify, and hands every WM_APP-range message it
// receives to each plug-in. Its string table holds one plain English text for each key that the plug-ins ask for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TsDotNetLib;

namespace QuickAccess
{
    public class Host : Window, IQuickAccess
    {
        private const int WM_APP = 0x8000;
        private const int WM_APP_LAST = 0xBFFF;

        private class PluginSlot
        {
            public IPlugin Plugin;
            public GroupBox Box;
            public ContentControl Controller = new ContentControl();
            public ContentControl Custom = new ContentControl();
            public TextBlock Error = new TextBlock { Foreground = Brushes.Red, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            public ProgressBar Busy = new ProgressBar { IsIndeterminate = true, Height = 4, Visibility = Visibility.Collapsed };
        }

        private readonly List<PluginSlot> _slots = new List<PluginSlot>();
        private readonly StackPanel _list = new StackPanel();

        [STAThread]
        public static void Main()
        {
            new Application().Run(new Host());
        }

        public Host()
        {
            Title = "Quick Access ";
            Width = 420;
            Height = 640;
            Content = new ScrollViewer { Content = _list };
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Log = new Log(Path.Combine(baseDir, "QuickAccess.log"));
            ResourceDict = new ResourceDictionary
            {
                ["BaseColorB"] = Brushes.Black,
                ["BrandColorB"] = Brushes.SteelBlue,
                ["SubtitleFontFamily"] = new FontFamily("Segoe UI"),
                ["DefaultlFontSize"] = 14.0,
                ["QAComboBox"] = new Style(typeof(ComboBox)),
                ["QATextBox"] = new Style(typeof(TextBox))
            };
            SourceInitialized += (sender, e) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
            Loaded += (sender, e) => LoadPlugins(Path.Combine(baseDir, "plugins"));
            Closed += (sender, e) => _slots.ForEach(slot => slot.Plugin.Release());
        }

        private void LoadPlugins(string pluginsDir)
        {
            if (!Directory.Exists(pluginsDir))
            {
                return;
            }
            foreach (string folder in Directory.GetDirectories(pluginsDir))
            {
                string file = Path.Combine(folder, Path.GetFileName(folder) + ".dll");
                if (!File.Exists(file))
                {
                    continue;
                }
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                    {
                        if (typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract)
                        {
                            AddPlugin((IPlugin)Activator.CreateInstance(type));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWrite(LogType.ERROR, "LoadPlugins", file + ": " + ex.Message);
                }
            }
        }

        private void AddPlugin(IPlugin plugin)
        {
            PluginSlot slot = new PluginSlot { Plugin = plugin };
            StackPanel panel = new StackPanel();
            panel.Children.Add(slot.Controller);
            panel.Children.Add(slot.Busy);
            panel.Children.Add(slot.Error);
            panel.Children.Add(slot.Custom);
            slot.Box = new GroupBox { Content = panel, Margin = new Thickness(6) };
            _slots.Add(slot);
            _list.Children.Add(slot.Box);

            int result = plugin.Initialize(this, _slots.Count - 1);
            slot.Box.Header = plugin.PluginName;
            slot.Box.ToolTip = plugin.PluginDescription;
            if (plugin.CanNotify)
            {
                CheckBox notify = new CheckBox { Content = "Notifications", IsChecked = plugin.NotificationEnabled };
                notify.Click += (sender, e) => plugin.NotificationEnabled = notify.IsChecked == true;
                panel.Children.Add(notify);
            }
            Log.LogWrite(LogType.FileOnly, "AddPlugin", plugin.GetType().FullName + " initialized: " + result);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg >= WM_APP && msg <= WM_APP_LAST)
            {
                foreach (PluginSlot slot in _slots.ToArray())
                {
                    slot.Plugin.ProcessMessage(hwnd, (uint)msg, wParam, lParam);
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>Changes a plug-in's part of the window on the UI thread; plug-ins call from worker threads too.</summary>
        private void OnSlot(int pluginID, Action<PluginSlot> change)
        {
            if (Dispatcher.CheckAccess())
            {
                change(_slots[pluginID]);
            }
            else
            {
                Dispatcher.BeginInvoke(change, _slots[pluginID]);
            }
        }

        #region IQuickAccess

        public string QuickAccessRegPath => @"SOFTWARE\OEM\Quick Access";

        public ResourceDictionary ResourceDict { get; }

        public string AdminAgentPipeName => "treadstone_admin_agent";

        public Log Log { get; }

        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
        {
            ["MUI_3G"] = "3G",
            ["MUI_AlwaysOn"] = "Always on",
            ["MUI_Auto"] = "Auto",
            ["MUI_BlueLight_ComboBox"] = "Blue light reduction level:",
            ["MUI_BlueLight_HighReduction"] = "High reduction",
            ["MUI_BlueLight_Info"] = "Reduces the blue light that the screen gives off.",
            ["MUI_BlueLight_LongHourMode"] = "Long-hour mode",
            ["MUI_BlueLight_LowReduction"] = "Low reduction",
            ["MUI_BlueLight_MediumReduction"] = "Medium reduction",
            ["MUI_CameraControl"] = "Camera control",
            ["MUI_CameraControl_FlipCamera"] = "Flip camera",
            ["MUI_CameraControl_Info"] = "Rotates or flips the camera image with a shortcut key.",
            ["MUI_CameraControl_Key"] = "Shortcut key",
            ["MUI_CameraControl_RotateCamera"] = "Rotate camera",
            ["MUI_CleanNow"] = "Dust cleaning",
            ["MUI_CleanNow_Button"] = "Clean now",
            ["MUI_CleanNow_Error"] = "Dust cleaning can't start now.",
            ["MUI_CleanNow_Info"] = "Runs the fans to blow the dust out of the computer.",
            ["MUI_FanTable"] = "Cool boost",
            ["MUI_FanTable_Info"] = "Runs the fans at full speed to cool the computer.",
            ["MUI_ManageSettings"] = "Manage settings",
            ["MUI_MoreInfo"] = "More info",
            ["MUI_NetworkSharing"] = "Network sharing",
            ["MUI_NetworkSharing_Combobox"] = "Share the internet connection of:",
            ["MUI_NetworkSharing_Info"] = "Shares this computer's internet connection over Wi-Fi.",
            ["MUI_NetworkSharing_Internet_ErrofInfo"] = "No internet connection to share.",
            ["MUI_NetworkSharing_RS_Content1"] = "To share this computer's internet connection, open [Mobile hotspot settings].",
            ["MUI_NetworkSharing_RS_Tootip"] = "Shares this computer's internet connection through the Windows mobile hotspot.",
            ["MUI_NetworkSharing_WiFi_ErrofInfo"] = "No Wi-Fi device to share the connection with.",
            ["MUI_Password"] = "Password",
            ["MUI_Password_ErrorInfo"] = "The password must be 8 to 63 characters long.",
            ["MUI_PowerButton"] = "Power button",
            ["MUI_RadioControlError"] = "The setting could not be changed.",
            ["MUI_SSID"] = "Network name (SSID)",
            ["MUI_SSID_ErrorInfo"] = "The network name must be 1 to 32 characters long.",
            ["MUI_SelectFuncBelow"] = "Select a function below:",
            ["MUI_SilentMode"] = "Silent mode",
            ["MUI_SilentModeNote"] = "Keeps the fans quiet.",
            ["MUI_Sunlight"] = "Sunlight reading",
            ["MUI_Sunlight_Info"] = "Makes the screen easier to read in bright sunlight.",
            ["MUI_SwitchLock_Fail"] = "SwitchLock can't be changed in the drive's present security state.",
            ["MUI_SwitchLock_Info"] = "Locks the drive to this computer with a password.",
            ["MUI_VNitro"] = "Lightbar",
            ["MUI_VNitro_Info"] = "Sets when the lightbar is lit."
        };

        /// <summary>The text for a key of the host's string table; any other key stands for itself.</summary>
        public string GetStringByKey(string key) => Strings.TryGetValue(key, out string text) ? text : key;

        public void SendTrackEvent(string action, string category, string label) =>
            Log.LogWrite(LogType.FileOnly, "SendTrackEvent", category + ": " + action + ", " + label);

        public void SetErrInfo(int pluginID, string text) => OnSlot(pluginID, slot => slot.Error.Text = text);

        public void ShowErrInfoUI(int pluginID) => OnSlot(pluginID, slot => slot.Error.Visibility = Visibility.Visible);

        public void HideErrInfoUI(int pluginID) => OnSlot(pluginID, slot => slot.Error.Visibility = Visibility.Collapsed);

        public void StartLoadingAnimation(int pluginID) => OnSlot(pluginID, slot => slot.Busy.Visibility = Visibility.Visible);

        public void StopLoadingAnimation(int pluginID) => OnSlot(pluginID, slot => slot.Busy.Visibility = Visibility.Collapsed);

        public bool IsLoadingAnimation(int pluginID) =>
            Dispatcher.Invoke(() => _slots[pluginID].Busy.Visibility == Visibility.Visible);

        public void ShowPluginUI(int pluginID) => OnSlot(pluginID, slot => slot.Box.Visibility = Visibility.Visible);

        public void HidePluginUI(int pluginID) => OnSlot(pluginID, slot => slot.Box.Visibility = Visibility.Collapsed);

        public void SetPluginControllerUI(int pluginID, UIElement ui) => OnSlot(pluginID, slot => slot.Controller.Content = ui);

        public void SetPluginCustomUI(int pluginID, UIElement ui) => OnSlot(pluginID, slot => slot.Custom.Content = ui);

        public RadioButton CreateQaStyleRadioButton() => new RadioButton();

        public ToggleSwitchButton CreateQaStyleToggleSwitchButton() => new ToggleSwitchButton();

        #endregion
    }
}
