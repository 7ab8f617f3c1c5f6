// Stand-in for the Quick Access program (not part of this project): one window, titled "Quick Access ", that
// loads the plug-ins from plugins\<Name>\<Name>.dll beside it, shows each one's name, controls, error text and
// busy state, and hands every WM_APP-range message it receives to each plug-in.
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

        /// <summary>The host's string tables are not part of this project: the key stands for its text.</summary>
        public string GetStringByKey(string key) => key;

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
