/*
 * Shows and changes a lightbar mode from a Quick Access menu entry by talking to a local
 * named-pipe service. Initialize builds a radio button for the menu entry and a two-item combo box
 * (Auto, Always on) as the custom panel, then starts a first read. GetLightbarState asks the
 * service for the current state and copies the reply into both controls. The radio button is
 * enabled only after a read succeeds. SetLightbarState turns the two controls' values into a state
 * number and sends it. Both methods take a shared one-slot semaphore before talking to the
 * service, and report failures through the host's log and error panel.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuickAccess;
using TsDotNetLib;
using System.Windows.Media;
using System.Windows.Controls;
using System.Reflection;
using System.IO.Pipes;
using System.Windows;

namespace VNitroLightbar
{
    public class VNitroLightbar : IPlugin
    {
        /// <summary>
        /// Named values passed as the showLoadingAnimation argument, so call sites read as intent
        /// rather than a bare true or false.
        /// </summary>
        private const bool ShowLoadingAnimation = true;
        private const bool HideLoadingAnimation = false;

        private IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;
        private QuickAccess.RadioButton _radioBtn;
        private ComboBox _combobox;
        /// <summary>
        /// Steps run in a fixed order. The radio button starts disabled, and the combo box gets its
        /// default index before its handler is attached. Until the first read succeeds, neither
        /// control can send a set command.
        /// </summary>
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;
            // 在QuickAccess菜单项上 设置控件
            _radioBtn = _host.CreateQaStyleRadioButton();
            _radioBtn.IsEnabled = false; // 先暂时禁用RadioBtn,在GetLightbarState()方法内获取状态以确定是否启用
            _radioBtn.RadioChanged += radioBtn_RadioChanged;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);

            //构造插件自定义界面UI
            var sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;

            TextBlock uiText_1 = new TextBlock();
            uiText_1.TextWrapping = TextWrapping.Wrap;
            uiText_1.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            uiText_1.Foreground = (Brush)_host.ResourceDict["BaseColorB"];
            uiText_1.FontFamily = (FontFamily)_host.ResourceDict["SubtitleFontFamily"];
            uiText_1.FontSize = (double)_host.ResourceDict["DefaultlFontSize"];
            uiText_1.Text = _host.GetStringByKey("MUI_SelectFuncBelow");

            //Combobox
            _combobox = new System.Windows.Controls.ComboBox();
            _combobox.Margin = new Thickness(0, 12, 0, 0);
            _combobox.Style = (Style)_host.ResourceDict["QAComboBox"];
            //设置Combobox的自选项
            ComboBoxItem item1 = new ComboBoxItem();
            item1.Content = _host.GetStringByKey("MUI_Auto");
            // These tags are the values that SetLightbarState and the tracking switch compare
            // against. SelectedValuePath = "Tag" makes SelectedValue return them.
            item1.Tag = "0";

            ComboBoxItem item2 = new ComboBoxItem();
            item2.Content = _host.GetStringByKey("MUI_AlwaysOn");
            item2.Tag = "1";

            _combobox.Items.Add(item1);
            _combobox.Items.Add(item2);
            _combobox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _combobox.SelectedValuePath = "Tag"; //设置Combobox的绑定值是Tag类型
            _combobox.SelectedIndex = 0; // 设置默认为自动
            _combobox.Focusable = false; //防止在其他地方滚动鼠标滚轮的时候改变ComboBox的值
            _combobox.SelectionChanged += combobox_SelectionChanged;

            sp.Children.Add(uiText_1);
            sp.Children.Add(_combobox);

            _host.SetPluginCustomUI(_pluginID, sp);

            GetLightbarState(ShowLoadingAnimation);
            return 0;
        }
        /// <summary>
        /// Does no cleanup; the controls and their handlers stay attached.
        /// </summary>
        public int Release()
        {
            return 0;
        }
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                // Only this message is handled. It re-reads the state without the loading
                // animation.
                case 0x8002:
                    GetLightbarState();
                    break;
            }
        }
        public string PluginName
        {
            get
            {
                // The getter re-reads the localized string on every call, so a value given to the
                // setter is replaced the next time the name is read.
                _pluginName = _host.GetStringByKey("MUI_VNitro");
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
                _pluginDescription = _host.GetStringByKey("MUI_VNitro_Info");
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }
        public bool CanNotify { get { return false; } }
        public bool NotificationEnabled { get { return false; } set { } }
        /// <summary>
        /// Sends a tracking event with the new on/off action and the current mode, clears any
        /// earlier error, then pushes the new state with the loading animation. If SelectedValue
        /// matches neither tag, the mode text stays empty.
        /// </summary>
        private void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // 发送埋点事件
                string action = ((QuickAccess.RadioButton)sender).IsChecked ? "On" : "Off";
                string selectValue = String.Empty;
                switch (_combobox.SelectedValue.ToString())
                {
                    case "0":
                        selectValue = "Auto";
                        break;
                    case "1":
                        selectValue = "AlwaysON";
                        break;
                }
                _host.SendTrackEvent(action, "FunctionControl", "VNitroLightbar, " + selectValue);
                _host.HideErrInfoUI(_pluginID);
                SetLightbarState(ShowLoadingAnimation);
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }
        private void combobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While the radio button is off, a new choice is only kept in the combo box.
            // SetLightbarState reads it the next time the radio button is turned on.
            if (_radioBtn.IsEnabled && _radioBtn.IsChecked == true) //必须同时满足两个条件，ComboBox才可以更改设置
            {
                _host.HideErrInfoUI(_pluginID);
                SetLightbarState(HideLoadingAnimation); //在发送命令到服务时，不显示Loading动画
            }
        }

        /// <summary>
        /// Shared by GetLightbarState and SetLightbarState, so one pipe exchange waits for the
        /// other to finish.
        /// </summary>
        private SemaphoreSlim _lockObj = new SemaphoreSlim(1, 1);
        /// <summary>
        /// 这个函数用来触发检测Lightbar状态并刷新UI
        /// </summary>
        private async void GetLightbarState(bool showLoadingAnimation = false)
        {
            try
            {
                if (showLoadingAnimation == true)
                {
                    _host.StartLoadingAnimation(_pluginID);
                }

                await _lockObj.WaitAsync();
                // When the check returns 1, the service is not contacted and the controls keep
                // their current values.
                if (Registry.CheckLM(_host.QuickAccessRegPath, "Platform") != 1)
                {
                    using NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "treadstone_service", PipeDirection.InOut);
                    // Connect blocks the calling thread for up to 3000 ms and throws on timeout;
                    // the catch below logs that.
                    pipeClient.Connect(3000);
                    // Both methods send command 12. Subcommand 0 reads the state and 1 writes it.
                    uint subcmd = 0;
                    // The blocking write and read run on a pool thread. The code after the await
                    // runs back on the UI thread, where the controls may be touched.
                    GetStateResult res = await Task.Run(() =>
                    {
                        GetStateResult inst = new GetStateResult();
                        IPCMethods.SendCommandByNamedPipe(pipeClient, 12, subcmd);
                        pipeClient.WaitForPipeDrain();
                        byte[] ByteData = new byte[17];
                        pipeClient.Read(ByteData, 0, ByteData.Length);
                        pipeClient.Close();
                        // The error code is the uint in bytes 5 to 8 of the 17-byte reply. The
                        // state in bytes 13 to 16 is read only on success; otherwise it stays 0.
                        inst.errcode = BitConverter.ToUInt32(ByteData, 5);
                        if (inst.errcode == 0)
                        {
                            inst.state = BitConverter.ToUInt32(ByteData, 13);
                        }
                        return inst;
                    });
                    if (res.errcode == 0)
                    {
                        // Example: state 2 (Auto) checks the radio button and selects tag "0".
                        // State 1 (On) selects "1". State 0 unchecks it and leaves the combo box
                        // as it was.
                        _radioBtn.IsChecked = res.state != 0;
                        _radioBtn.IsEnabled = true;
                        if (res.state != 0)
                        {
                            // Without this, setting SelectedValue would raise SelectionChanged.
                            // With the radio button enabled and checked, that would immediately
                            // send a set command back to the service.
                            _combobox.SelectionChanged -= combobox_SelectionChanged; //临时取消事件，防止bug
                            _combobox.SelectedValue = res.state == (uint)LightbarState.On ? "1" : "0";
                            _combobox.SelectionChanged += combobox_SelectionChanged; //重新绑定事件
                        }
                    }
                    else
                    {
                        // On failure the controls are left unchanged. If no read has succeeded
                        // yet, the radio button stays disabled.
                        Log.LogWrite(_host.Log, LogType.ERROR, nameof(GetLightbarState), "Failed to get state. err:" + res.errcode);
                        _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                        _host.ShowErrInfoUI(_pluginID);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, nameof(GetLightbarState), "An error occurred: " + ex.Message);
            }
            finally
            {
                // Runs on success and on error alike. The animation is stopped only when this call
                // started it.
                _lockObj.Release();
                if (showLoadingAnimation == true)
                {
                    _host.StopLoadingAnimation(_pluginID);
                }
            }
        }
        /// <summary>
        /// Holds the reply fields. State stays 0 whenever errcode is nonzero.
        /// </summary>
        private struct GetStateResult
        {
            public uint errcode;
            public uint state;
        }
        /// <summary>
        /// The numeric values Off = 0, On = 1 and Auto = 2 are the numbers sent to the service and
        /// compared with its replies.
        /// </summary>
        private enum LightbarState
        {
            Off,
            On,
            Auto
        }
        private async void SetLightbarState(bool showLoadingAnimation = false)
        {
            try
            {
                if (showLoadingAnimation == true)
                {
                    _host.StartLoadingAnimation(_pluginID);
                }

                await _lockObj.WaitAsync();
                if (Registry.CheckLM(_host.QuickAccessRegPath, "Platform") != 1)
                {
                    // If the combo value is unrecognized, this Auto default is still sent; the
                    // problem is only logged. An unchecked radio button always sends Off (0).
                    uint state = (uint)LightbarState.Auto; //避免为0或3时发生导致状态设定错乱
                    if (_radioBtn.IsChecked == true)
                    {
                        if (_combobox.SelectedValue.ToString() == "0")
                        {
                            state = (uint)LightbarState.Auto;
                        }
                        else if (_combobox.SelectedValue.ToString() == "1")
                        {
                            state = (uint)LightbarState.On;
                        }
                        else
                        {
                            Log.LogWrite(_host.Log, LogType.ERROR, nameof(SetLightbarState), "Invalid selected value of ComboBox: " + _combobox.SelectedValue.ToString());
                        }
                    }
                    else
                    {
                        //执行Off操作
                        state = (uint)LightbarState.Off;
                    }
                    using NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "treadstone_service", PipeDirection.InOut);
                    pipeClient.Connect(3000);
                    uint subcmd = 1;
                    // The set reply is 9 bytes. Its error code is the uint at offset 5, the same
                    // offset as in the read reply.
                    uint errcode = await Task.Run(() =>
                    {
                        IPCMethods.SendCommandByNamedPipe(pipeClient, 12, subcmd, state);
                        pipeClient.WaitForPipeDrain();
                        byte[] ByteData = new byte[9];
                        pipeClient.Read(ByteData, 0, ByteData.Length);
                        pipeClient.Close();
                        return BitConverter.ToUInt32(ByteData, 5);
                    });
                    // A failed set does not roll the radio button or combo box back, so they may
                    // show a state the service did not accept.
                    if (errcode != 0)
                    {
                        Log.LogWrite(_host.Log, LogType.ERROR, nameof(SetLightbarState), "Failed to set state. err:" + errcode);
                        _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                        _host.ShowErrInfoUI(_pluginID);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, nameof(SetLightbarState), "An error occurred: " + ex.Message);
            }
            finally
            {
                _lockObj.Release();
                if (showLoadingAnimation == true)
                {
                    _host.StopLoadingAnimation(_pluginID);
                }
            }
        }
    }
}
