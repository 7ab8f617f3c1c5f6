// Stand-in for the Quick Access plug-in API (not part of this project): what a plug-in implements, what the host
// offers it, and the host's own controls.
using System;
using System.Windows;
using System.Windows.Controls;
using TsDotNetLib;

namespace QuickAccess
{
    public enum ReturnCode
    {
        Success = 0,
        Fail = 1
    }

    public interface IPlugin
    {
        int Initialize(IQuickAccess host, int pluginID);
        int Release();
        /// <summary>Called with every WM_APP-range message that the host window receives.</summary>
        void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        string PluginName { get; set; }
        string PluginDescription { get; set; }
        bool CanNotify { get; }
        bool NotificationEnabled { get; set; }
    }

    public interface IQuickAccess
    {
        string QuickAccessRegPath { get; }
        ResourceDictionary ResourceDict { get; }
        string AdminAgentPipeName { get; }
        Log Log { get; }
        string GetStringByKey(string key);
        void SendTrackEvent(string action, string category, string label);
        void SetErrInfo(int pluginID, string text);
        void ShowErrInfoUI(int pluginID);
        void HideErrInfoUI(int pluginID);
        void StartLoadingAnimation(int pluginID);
        void StopLoadingAnimation(int pluginID);
        bool IsLoadingAnimation(int pluginID);
        void ShowPluginUI(int pluginID);
        void HidePluginUI(int pluginID);
        void SetPluginControllerUI(int pluginID, UIElement ui);
        void SetPluginCustomUI(int pluginID, UIElement ui);
        RadioButton CreateQaStyleRadioButton();
        ToggleSwitchButton CreateQaStyleToggleSwitchButton();
    }

    /// <summary>The host's on/off control: it tells the user's toggles apart from code that sets IsChecked.</summary>
    public abstract class QaToggleButton : CheckBox
    {
        public new bool IsChecked
        {
            get { return base.IsChecked == true; }
            set { base.IsChecked = value; }
        }

        /// <summary>Runs only when the user toggles the control.</summary>
        protected override void OnToggle()
        {
            base.OnToggle();
            OnUserToggled(new RoutedEventArgs());
        }

        protected abstract void OnUserToggled(RoutedEventArgs e);
    }

    public class RadioButton : QaToggleButton
    {
        public event RoutedEventHandler RadioChanged;

        protected override void OnUserToggled(RoutedEventArgs e)
        {
            RadioChanged?.Invoke(this, e);
        }
    }

    public class ToggleSwitchButton : QaToggleButton
    {
        public event RoutedEventHandler ToggleSwitchButtonChange;

        protected override void OnUserToggled(RoutedEventArgs e)
        {
            ToggleSwitchButtonChange?.Invoke(this, e);
        }
    }
}
