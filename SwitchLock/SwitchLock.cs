/*
 * Runs as a QuickAccess plugin that shows one radio button, which turns a lock setting on or off
 * through a local service on the named pipe "treadstone_qa_service". Each service request opens a
 * named mutex that must already exist, holds it for one pipe exchange, and sends an InvokePlugin
 * subcommand: 4 reads the state, 1 turns the setting on and 3 turns it off. CheckSwitchLockState
 * turns the reply into whether the button is shown, enabled and checked, and host messages call it
 * again on refresh or on a supported posture change. Notification and window flags are kept as
 * bits of the SwitchLockState registry value.
 */
using QuickAccess;
using System;
using TsDotNetLib;
using System.Threading.Tasks;
using System.Reflection;
using System.IO.Pipes;
using System.Threading;

namespace SwitchLock
{
    public class SwitchLock : IPlugin 
    {
        private const bool ShowLoadingAnimation = true;
        private const bool HideLoadingAnimation = false;
        private IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;
        /// <summary>
        /// Mirrors bit 1 of SwitchLockState; it is read in Initialize and on refresh messages, and
        /// written back through NotificationEnabled.
        /// </summary>
        private bool _toastEnabled = true;
        /// <summary>
        /// Mirrors bit 2 of SwitchLockState; it is read only in Initialize and is kept when
        /// GenerateFeatureState rebuilds the value.
        /// </summary>
        private bool _isShowWindowEnabled = true;
        private RadioButton _radioBtn;
        /// <summary>
        /// Filled from the 19-byte reply to subcommand 4; IsSuccess stays false when the mutex or
        /// pipe step fails.
        /// </summary>
        private struct GetStateResult
        {
            public bool IsSuccess;
            public bool IsPwdSet;
            public uint SecurityStatus;
        }
        /// <summary>
        /// Values the host passes in wParam with message 0x8004; only Laptop, Stand and Viewing
        /// keep the plugin visible.
        /// </summary>
        private enum SensorUsageMode
        {
            SUM_Laptop = 0x1,
            SUM_NonDiscreteTablet = 0x2,
            SUM_DiscreteTablet = 0x4,
            SUM_Stand = 0x8,
            SUM_Tent = 0x10,
            SUM_Floating = 0x20,
            SUM_Viewing = 0x40
        }
        /// <summary>
        /// Bit flags tested against GetStateResult.SecurityStatus; only SecurityEnabled and
        /// SecurityLocked are used here.
        /// </summary>
        private enum IDENTIFY_DEVICE_SECURITY_STATUS
        {
            SecuritySupported = 0x1,
            SecurityEnabled = 0x2,
            SecurityLocked = 0x4,
            SecurityFrozen = 0x8,
            SecurityCountExpired = 0x10,
            EnhancedSecurityEraseSupported = 0x20,
            MasterPasswordCapability = 0x100
        }

        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            // 0u is passed as the default. Example: a stored value of 6 sets both flags below, and
            // 2 sets only the notification flag.
            int state = Registry.CheckLM(_host.QuickAccessRegPath, "SwitchLockState", 0u);
            _toastEnabled = ((state & 0x00000002) >> 1) == 1;
            _isShowWindowEnabled = ((state & 0x00000004) >> 2) == 1;
            _radioBtn = _host.CreateQaStyleRadioButton();
            // Stays disabled until CheckSwitchLockState has read a valid state and decides to
            // enable it.
            _radioBtn.IsEnabled = false;
            // CheckSwitchLockState is async void, so this returns at its first await and the
            // handler and UI below are set up before the service replies.
            CheckSwitchLockState();
            _radioBtn.RadioChanged += radioBtn_RadioChanged;
            _host.SetPluginControllerUI(_pluginID, _radioBtn);
            return 0;
        }

        public int Release()
        {
            return 0;
        }

        /// <summary>
        /// Call back function of QuickAccess.
        /// </summary>
        /// <param name="hwnd">Qa's handle.</param>
        /// <param name="msg">The event.</param>
        /// <param name="wParam">The messages state.</param>
        /// <param name="lParam">The value of changed.</param>
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Both refresh messages re-read only the notification bit; _isShowWindowEnabled keeps
            // its value from Initialize.
            if (msg == 0x8002u || msg == 0x8003u)
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodInfo.GetCurrentMethod().Name, "(UICMD_REFRESH_CONTROLS*) Entering.");
                int state = Registry.CheckLM(_host.QuickAccessRegPath, "SwitchLockState", 0u);
                _toastEnabled = ((state & 0x00000002) >> 1) == 1;
                CheckSwitchLockState();
            }
            else if (msg == 0x8004u)
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodInfo.GetCurrentMethod().Name, "(UICMD_MODE_CHANGED) Entering.");
                // wParam is narrowed to int and then to uint before matching. Example: 0x8 (Stand)
                // rechecks the state, while 0x2 (NonDiscreteTablet) hides the plugin.
                switch ((uint)(int)wParam)
                {
                    case (uint)SensorUsageMode.SUM_Laptop:
                    case (uint)SensorUsageMode.SUM_Stand:
                    case (uint)SensorUsageMode.SUM_Viewing:
                        {
                            CheckSwitchLockState();
                            break;
                        }
                    default:
                        {
                            _host.HidePluginUI(_pluginID);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// 啟用或停用閃鎖
        /// </summary>
        async void radioBtn_RadioChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                _host.StartLoadingAnimation(_pluginID);
                RadioButton rb = (RadioButton)sender;
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodInfo.GetCurrentMethod().Name, "Entering (SwitchLock), RadioButtonChecked=" + rb.IsChecked);
                _host.HideErrInfoUI(_pluginID);
                var state = rb.IsChecked ? "On" : "Off";
                _host.SendTrackEvent(state, "FunctionControl", "SwitchLock");

                // 1 asks the service to turn the setting on and 3 asks it to turn it off; the
                // state query in CheckSwitchLockState uses 4.
                int subcmd = rb.IsChecked ? 1 : 3;
                bool isSuccess = await Task.Run(() =>
                {
                    // The mutex is only opened, never created here. If no other process has
                    // created it, the toggle fails without contacting the service.
                    if (!Mutex.TryOpenExisting("SwitchLock_sync_9MaLRy2G", out Mutex mtx))
                    {
                        Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name, "Cannot open mutex.(ID:cRAod)");
                        return false;
                    }

                    // Waits up to 30 s. On timeout the mutex is not owned, so it is only disposed
                    // and not released.
                    if (!mtx.WaitOne(30000))
                    {
                        Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name, "Waiting for mutex timeout expired.(ID:cRAod)");
                        mtx.Dispose();
                        return false;
                    }

                    try
                    {
                        using var npipeClient = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                        // Waits up to 3 s for the service; a timeout throws and ends up in the
                        // catch below as a failure.
                        npipeClient.Connect(3000);

                        IPCMethods.SendCommandByNamedPipe(npipeClient, (uint)IPCAction.InvokePlugin, subcmd);
                        npipeClient.WaitForPipeDrain();
                        // The reply is 6 bytes long, and only byte 5 is read. Convert.ToBoolean
                        // treats any nonzero byte as success.
                        byte[] bytesRead = new byte[6];
                        npipeClient.Read(bytesRead, 0, bytesRead.Length);
                        bool result = Convert.ToBoolean(bytesRead[5]);
                        npipeClient.Close();

                        return result;
                    }
                    catch (Exception ex)
                    {
                        Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
                        return false;
                    }
                    finally
                    {
                        // Runs only after WaitOne succeeded, so the mutex is owned here and other
                        // users of the service can go on.
                        mtx.ReleaseMutex();
                        mtx.Dispose();
                    }
                });

                if (!isSuccess)
                {
                    // Puts the button back to the state it had before the click, so it does not
                    // show a change the service refused.
                    _radioBtn.IsChecked = !_radioBtn.IsChecked;
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                }
                else
                {
                    // A second connection, made outside the mutex, launches SwitchLockWindow.exe
                    // with "-msg check" when turning on and "-msg warning" when turning off. Any
                    // exception is swallowed, so a failed launch never undoes a successful toggle.
                    try
                    {
                        using var npipeClient = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                        npipeClient.Connect(3000);
                        if (_radioBtn.IsChecked)
                        {
                            IPCMethods.SendCommandByNamedPipe(npipeClient, (uint)IPCAction.LaunchProcess, @"Plugins\SwitchLock\SwitchLockWindow.exe", (long)NotificatorMsgID.NID_SWITCHLOCK_CHANGE, "-msg check");
                        }
                        else
                        {
                            IPCMethods.SendCommandByNamedPipe(npipeClient, (uint)IPCAction.LaunchProcess, @"Plugins\SwitchLock\SwitchLockWindow.exe", (long)NotificatorMsgID.NID_SWITCHLOCK_CHANGE, "-msg warning");
                        }
                        npipeClient.Close();
                    }
                    catch (Exception)
                    { }
                }
                // Stopped on both the success and the failure path; the outer catch stops it again
                // if anything above throws.
                _host.StopLoadingAnimation(_pluginID);
            }
            catch (Exception ex)
            {
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        #region IPlugin 成員

        /// <summary>
        /// 功能名稱，僅供記錄用
        /// </summary>
        public string PluginName
        {
            get
            {
                // The getter always overwrites the field with this constant, so a value given to
                // the setter does not survive the next read.
                _pluginName = "SwitchLock™";
                return _pluginName;
            }
            set { _pluginName = value; }
        }

        public string PluginDescription
        {
            get
            {
                // Looked up again on every read, so the text follows the host's current string
                // table.
                _pluginDescription = _host.GetStringByKey("MUI_SwitchLock_Info");
                return _pluginDescription;
            }
            set { _pluginDescription = value; }
        }

        /// <summary>
        /// 可通知
        /// </summary>
        public bool CanNotify
        {
            get { return true; }
        }

        /// <summary>
        /// 允許通知
        /// </summary>
        public bool NotificationEnabled
        {
            get { return _toastEnabled; }
            set
            {   // 避免連續觸發
                // Skips the registry write when the value has not changed.
                if (_toastEnabled != value)
                {
                    _toastEnabled = value;
                    uint state = GenerateFeatureState();
                    Registry.SetValueLM(_host.QuickAccessRegPath, "SwitchLockState", state);
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// 改變功能狀態時，取得目前功能的狀態值。
        /// </summary>
        /// <returns>32bits定義如下：
        /// bit 0 = FeatureChecked
        /// bit 1 = FeatureNotification
        /// bit 2 = FeatureIsShowWindow
        /// </returns>
        private uint GenerateFeatureState()
        {
            // Example: window enabled, notifications off and button checked gives 0x4 | 0x1 = 5.
            uint state = 0;
            state = _isShowWindowEnabled ? (state | 0x4u) : (state);
            state = _toastEnabled ? (state | 0x2u) : (state);
            state = _radioBtn.IsChecked ? (state | 0x1u) : (state);

            return state;
        }
        #endregion

        #region 快速設定方法
        /// <summary>
        /// Queries the service, then hides the plugin, or shows it with the button enabled or
        /// disabled and checked to match the reply. Because it is async void, exceptions outside
        /// the task body are not seen by callers.
        /// </summary>
        private async void CheckSwitchLockState()
        {
            Log.LogWrite(_host.Log, LogType.FileOnly, "CheckSwitchLockState", "Entering");
            var result = await Task.Run(() =>
            {
                GetStateResult getStateResult = new GetStateResult();

                if (!Mutex.TryOpenExisting("SwitchLock_sync_9MaLRy2G", out Mutex mtx))
                {
                    Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name, "Cannot open mutex.(ID:P10Zz)");
                    getStateResult.IsSuccess = false;
                    return getStateResult;
                }
                

                // The same 30 s mutex wait as in the toggle handler, so state queries and toggles
                // never share the pipe.
                if (!mtx.WaitOne(30000))
                {
                    Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name, "Waiting for mutex timeout expired.(ID:P10Zz)");
                    getStateResult.IsSuccess = false;
                    mtx.Dispose();
                    return getStateResult;
                }

                try
                {
                    using var npipeClient = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                    npipeClient.Connect(3000);

                    IPCMethods.SendCommandByNamedPipe(npipeClient, (uint)IPCAction.InvokePlugin, 4);
                    npipeClient.WaitForPipeDrain();
                    // Reply layout read below: a bool at byte 5, a bool at byte 10, and a 32-bit
                    // status in bytes 15–18 in the machine's byte order.
                    byte[] bytesRead = new byte[19];
                    npipeClient.Read(bytesRead, 0, bytesRead.Length);
                    npipeClient.Close();

                    getStateResult.IsSuccess = BitConverter.ToBoolean(bytesRead, 5);
                    getStateResult.IsPwdSet = BitConverter.ToBoolean(bytesRead, 10);
                    getStateResult.SecurityStatus = BitConverter.ToUInt32(bytesRead, 15);
                }
                catch (Exception ex)
                {
                    Log.LogWrite(_host.Log, LogType.Error, MethodInfo.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
                    getStateResult.IsSuccess = false;
                }
                finally
                {
                    mtx.ReleaseMutex();
                    mtx.Dispose();
                }
                return getStateResult;
            });

            // The plugin is hidden whenever the query fails, which includes a missing mutex, a
            // timeout or a pipe error.
            if (!result.IsSuccess)
            {
                _host.HidePluginUI(_pluginID);
                return;
            }

            // Any of the three cases disables the button: password set with security enabled and
            // locked, password set with security not enabled, or no password with security
            // enabled. Example: password set and status 0x3 leaves the button enabled, while
            // status 0x7 disables it.
            bool bothTrue = (result.IsPwdSet) && ((result.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) > 0) && ((result.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityLocked) != 0);
            bool bothFalseExceptPwdSet = (result.IsPwdSet) && ((result.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) == 0);
            bool bothFalseExceptSecStatus = (!result.IsPwdSet) && ((result.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) != 0);

            if (bothTrue || bothFalseExceptPwdSet || bothFalseExceptSecStatus)
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, "CheckSwitchLockState", "IsPwdSet=" + result.IsPwdSet + ", SecurityEnabled=" + (result.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityEnabled) + ", SecurityLocked=" + (result.SecurityStatus & (uint)IDENTIFY_DEVICE_SECURITY_STATUS.SecurityLocked));

                _radioBtn.IsEnabled = false;
                _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_SwitchLock_Fail"));
                _host.ShowErrInfoUI(_pluginID);
            }
            else
            {
                // Reached only when a password is set with security enabled and not locked, or
                // when there is no password and security is not enabled.
                _radioBtn.IsEnabled = true;
                _host.HideErrInfoUI(_pluginID);
            }

            _host.ShowPluginUI(_pluginID);
            // The checked state follows IsPwdSet in every case, even when the button was just
            // disabled.
            _radioBtn.IsChecked = result.IsPwdSet;
        }

        #endregion
    }
}
