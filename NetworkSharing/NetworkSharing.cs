/*
 * Implements a host plugin that shows a toggle and a settings panel for sharing a network
 * connection over a hosted wireless network, and keeps that panel in step with an agent process
 * reached over local named pipes. Initialize first checks the OS build. On newer builds it only
 * shows a text block that links to the system mobile hotspot settings, and every ProcessMessage
 * branch is then skipped. On older builds it loads the saved toggle state, then asks the agent in
 * turn for the SSID and key, the adapter list and the current sharing state, each reply parsed as
 * length-prefixed fields. ProcessMessage reruns these queries on host notifications, and the
 * toggle handler checks the input, sends the set command and refreshes.
 */
using QuickAccess;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Threading;
using TsDotNetLib;
using static TsDotNetLib.IPCMethods;
using static TsDotNetLib.Registry;

namespace NetworkSharing
{
    /// <summary>
    /// Network Sharing plugin
    /// </summary>
    public class NetworkSharing : IPlugin
    {
        #region Instance fields

        /// <summary>
        /// Registry key read only for the "Platform" value in Initialize; the saved toggle state is
        /// read from the host's own registry path instead.
        /// </summary>
        private const string QA_REG_PATH = @"SOFTWARE\OEM\Quick Access";
        private const uint IF_TYPE_ETHERNET_CSMACD = 6;

        /// <summary>
        /// Backs NotificationEnabled and has no other use here; CanNotify reports false regardless
        /// of it.
        /// </summary>
        private bool _toastEnabled = true;
        private IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;
        /// <summary>
        /// Volatile because ProcessMessage writes it while async continuations, which may run on
        /// pool threads after ConfigureAwait(false), read it. It starts true, so machines whose
        /// Platform value is not 0 never query the radio and treat Wi-Fi as available.
        /// </summary>
        private volatile bool _isWifiAvailable = true;
        /// <summary>
        /// Holds the adapters decoded by the last device query, in the agent's order, before
        /// filtering and sorting.
        /// </summary>
        private DEVICEINFO[] device_info;
        /// <summary>
        /// Only one of these two panels is created, chosen by the OS build check in Initialize; the
        /// other stays null, which is why every handler that touches information_border is gated on
        /// isHigherThanTH2 being false.
        /// </summary>
        private HostedNetworkInformation information_border;
        private HostedNetworkInformationRS information_borderRS;
        private ToggleSwitchButton _radioBtn;
        private const int WM_APP = 0x8000;
        /// <summary>
        /// Reset to false at the start of each device scan and set when a native 802.11 adapter is
        /// found; without one the device query reports failure.
        /// </summary>
        private bool _isWiFiSupport = false;
        /// <summary>
        /// Decides the no-internet case in the device scan: when true the toggle stays enabled and
        /// no error is shown, when false the toggle is unchecked, disabled and an internet error
        /// appears.
        /// </summary>
        private bool _netsharingAutoOn = true;
        /// <summary>
        /// Set once in Initialize from the cmd.exe version; PluginDescription and each
        /// ProcessMessage branch read it afterwards.
        /// </summary>
        private bool isHigherThanTH2;

        #endregion
        #region IPlugin methods

        /// <summary>
        /// Returns ReturnCode.Success or ReturnCode.Fail as an int. The newer-OS branch succeeds
        /// without any pipe traffic. The older branch succeeds only if SSID/key, devices and state
        /// are all read in that order, each later query running only when the earlier ones
        /// succeeded.
        /// </summary>
        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;
            //Create radioBtn
            _radioBtn = _host.CreateQaStyleToggleSwitchButton();
            bool success = false;
            // Assignment inside the condition stores the build check in the field so later calls
            // reuse it without reading the file version again.
            if (isHigherThanTH2 = OSVersionHigherThanTH2())
            {
                information_borderRS = new HostedNetworkInformationRS();
                _host.SetPluginCustomUI(_pluginID, information_borderRS);
                // The localized text must contain '[' before ']'. For "Open [Settings] now" start
                // is 5 and end is 14, giving "Open [", "Settings" and "] now", so the brackets
                // stay visible around the link. Without both brackets the second Substring gets a
                // negative length and throws out of Initialize.
                string str = _host.GetStringByKey("MUI_NetworkSharing_RS_Content1");
                int start = str.IndexOf("[");
                int end = str.IndexOf("]");
                Run subStr1 = new Run(str.Substring(0, start + 1));
                Run subStr2 = new Run(str.Substring(start + 1, end - start - 1));
                Run subStr3 = new Run(str.Substring(end));
                Hyperlink hyperLink = new Hyperlink(subStr2)
                {
                    NavigateUri = new Uri(@"ms-settings:network-mobilehotspot"),
                };
                hyperLink.RequestNavigate += new RequestNavigateEventHandler(RequestNavigateHandler);
                // Clearing first removes whatever inlines the panel had, so the text holds exactly
                // the three pieces added below.
                information_borderRS.textblock_network.Inlines.Clear();
                information_borderRS.textblock_network.Inlines.Add(subStr1);
                information_borderRS.textblock_network.Inlines.Add(hyperLink);
                information_borderRS.textblock_network.Inlines.Add(subStr3);
                success = true;
            }
            else
            {
                //Create border
                information_border = new HostedNetworkInformation();
                //Init the state of button
                var state = CheckLM(_host.QuickAccessRegPath, "NetsharingState", 0x00000000);
                // Registry value 1 means sharing was on; a missing value falls back to 0 and
                // leaves the toggle off. The change handler is attached only after this
                // assignment.
                _radioBtn.IsChecked = state == 1;
                _radioBtn.ToggleSwitchButtonChange += new RoutedEventHandler(radioBtn_RadioChanged);
                _host.SetPluginControllerUI(_pluginID, _radioBtn);
                _host.SetPluginCustomUI(_pluginID, information_border);
                information_border.textblock_network.Text = _host.GetStringByKey("MUI_NetworkSharing_Combobox");
                information_border.textblock_SSID.Text = _host.GetStringByKey("MUI_SSID");
                information_border.textblock_PWD.Text = _host.GetStringByKey("MUI_Password");
                // Fills the SSID and password boxes from the agent; a failure here skips the
                // device and state queries below.
                success = InitHostedNetworkInformation();
            }
            if (success && !isHigherThanTH2)
            {
                // Only a Platform value of 0, including a missing value, triggers the radio query;
                // otherwise _isWifiAvailable keeps its initial true.
                if (CheckLM(QA_REG_PATH, "Platform", 0x00000000) == 0)
                {
                    _isWifiAvailable = InitRadioStatus();
                }
                //Get the devices
                success = InitHostedNetworkDevices();
                //Get the bit of hostednetwork state
                if (success)
                {
                    success = InitHostedNetworkState();
                }
            }
            if (!success)
            {
                return (Int32)ReturnCode.Fail;
            }
            return (Int32)ReturnCode.Success;
        }

        /// <summary>
        /// Asks a local service on a fixed pipe name whether the WLAN radio is on. Returns true
        /// only when the reply's first field decodes as true and the second field's integer is 0; a
        /// timeout, read error or short reply is logged and yields false.
        /// </summary>
        public bool InitRadioStatus()
        {
            bool state = false;
            try
            {
                using NamedPipeClientStream client = new NamedPipeClientStream(".", @"treadstone_local_service", PipeDirection.InOut);
                // Connect waits up to 3000 ms for the pipe server; a timeout throws and ends in
                // the catch with state still false.
                client.Connect(3000);
                SendCommandByNamedPipe(client, 1, 1, 0);
                byte[] buffer = new byte[512];
                client.Read(buffer, 0, buffer.Length);
                byte[] data_type = new byte[4];
                // Reply layout: byte 0 is skipped, bytes 1-4 hold the length of the next field,
                // then the field itself. With a length of 4, the success value sits at bytes 5-8
                // and the next length prefix starts at byte 9.
                Array.Copy(buffer, 1, data_type, 0, 4);
                int size_success = BitConverter.ToInt32(data_type, 0);
                byte[] get_state = new byte[size_success];
                Array.Copy(buffer, 5, get_state, 0, size_success);
                // BitConverter.ToBoolean looks only at the first byte of the field, so any nonzero
                // first byte counts as success.
                state = BitConverter.ToBoolean(get_state, 0);
                if (state)
                {
                    byte[] data_type2 = new byte[4];
                    Array.Copy(buffer, 5 + size_success, data_type2, 0, 4);
                    int size_radiostate = BitConverter.ToInt32(data_type2, 0);
                    byte[] get_radiostate = new byte[size_radiostate];
                    // Per the existing note, a radio state of 0 means on, so any other value turns
                    // the result false.
                    Array.Copy(buffer, 5 + size_success + 4, get_radiostate, 0, size_radiostate);
                    //0 : ON
                    state = BitConverter.ToInt32(get_radiostate, 0) == 0;
                }
                client.Close();
            }
            catch (Exception e)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + e.Message);
            }
            return state;
        }

        /// <summary>
        /// Blocks the caller until the async query finishes, turning it into a plain bool;
        /// exceptions from the task are logged and give false.
        /// </summary>
        private bool InitHostedNetworkInformation()
        {
            try
            {
                var awaiter = InitHostedNetworkInformationAsync().GetAwaiter();
                return awaiter.GetResult();
            }
            catch (Exception e)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + e.Message);
                //Do not set loading icon, wait device reset
            }
            return false;
        }

        /// <summary>
        /// Sends the SSID/key info command and fills the two text boxes. Returns true once the
        /// reply was parsed and the UI update done or queued; any failure in connecting, reading or
        /// parsing is logged and gives false.
        /// </summary>
        private async Task<bool> InitHostedNetworkInformationAsync()
        {
            try
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, "InitHostedNetworkInformationAsync", "Entering");
                //skip state
                int index = 0x1;
                // The lambda reads into this same array and returns it, so the await hands back
                // the filled buffer. ConfigureAwait(false) lets the parsing below run on a pool
                // thread, hence the dispatcher check before touching controls.
                byte[] buffer = new byte[512];
                buffer = await Task.Run(() =>
                {
                    using NamedPipeClientStream client = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                    client.Connect(3000);
                    SendCommandByNamedPipe(client, (UInt32)IPCMethods.Command.CommandLUIDSWNpcInfo);
                    client.Read(buffer, 0, buffer.Length);
                    client.Close();
                    return buffer;
                }).ConfigureAwait(false);
                //get success
                byte[] data_type1 = new byte[4];
                // Three length-prefixed fields follow the skipped byte: a result code, the SSID
                // and the key. Each step reads a 4-byte length, copies that many bytes and
                // advances index past both.
                Array.Copy(buffer, index, data_type1, 0, 4);
                int size_success = BitConverter.ToInt32(data_type1, 0);
                index += 4;
                byte[] get_success = new byte[size_success];
                Array.Copy(buffer, index, get_success, 0, size_success);
                // The agent's result code is decoded so the cursor moves past it; the method's
                // return value does not depend on it.
                int success = BitConverter.ToInt32(get_success, 0);
                index += size_success;
                //get ssid
                byte[] data_type2 = new byte[4];
                Array.Copy(buffer, index, data_type2, 0, 4);
                int size_ssid = BitConverter.ToInt32(data_type2, 0);
                index += 4;
                byte[] get_ssid = new byte[size_ssid];
                Array.Copy(buffer, index, get_ssid, 0, size_ssid);
                // Text fields are UTF-16LE, two bytes per character, so a 10-byte SSID field
                // decodes to 5 characters.
                var ssid = Encoding.Unicode.GetString(get_ssid);
                index += size_ssid;
                //get key
                byte[] data_type3 = new byte[4];
                Array.Copy(buffer, index, data_type3, 0, 4);
                int size_key = BitConverter.ToInt32(data_type3, 0);
                index += 4;
                byte[] get_key = new byte[size_key];
                Array.Copy(buffer, index, get_key, 0, size_key);
                var key = Encoding.Unicode.GetString(get_key);
                index += size_key;
                //set up UI Data
                if (information_border.Dispatcher.CheckAccess())
                {
                    // Runs directly when already on the panel's UI thread; from a pool-thread
                    // continuation the same assignments are queued through BeginInvoke so WPF
                    // controls are only touched on their owning thread.
                    information_border.textbox_SSID.Text = ssid;
                    information_border.textbox_PWD.Text = key;
                }
                else
                {
                    information_border.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                    {
                        information_border.textbox_SSID.Text = ssid;
                        information_border.textbox_PWD.Text = key;
                    });
                }
                return true;
            }
            catch (Exception e)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, "InitHostedNetworkInformationAsync", "An error occurred: " + e.Message);
                //Do not set loading icon, wait device reset
            }
            return false;
        }

        /// <summary>
        /// Blocking wrapper around the device query, used by Initialize and ProcessMessage; it logs
        /// exceptions and returns false on them.
        /// </summary>
        private bool InitHostedNetworkDevices()
        {
            try
            {
                var awaiter = InitHostedNetworkDevicesAsync().GetAwaiter();
                return awaiter.GetResult();
            }
            catch (Exception e)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + e.Message);
                //Do not set loading icon, wait device reset
            }
            return false;
        }

        /// <summary>
        /// Queries the adapters, filters and ranks them, refills the adapter combo box and sets
        /// toggle and error UI. Returns false on no devices, no native Wi-Fi adapter or any
        /// exception, and true otherwise, including the no-internet case.
        /// </summary>
        private async Task<bool> InitHostedNetworkDevicesAsync()
        {
            try
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, "InitHostedNetworkDevicesAsync", "Entering");
                //skip state
                int index = 0x1;
                // 5 KB buffer because the reply carries a fixed-size record per adapter; a longer
                // reply would be cut off at this size by the single Read.
                byte[] buffer = new byte[1024 * 5];
                buffer = await Task.Run(() =>
                {
                    using NamedPipeClientStream client = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                    client.Connect(3000);
                    SendCommandByNamedPipe(client, (UInt32)IPCMethods.Command.CommandLUIDSWdevices);
                    client.Read(buffer, 0, buffer.Length);
                    client.Close();
                    return buffer;
                }).ConfigureAwait(false);
                //Extract first 4 bytes for success or state
                byte[] data_type = new byte[4];
                // First field is the agent's result code, decoded only to step past it.
                Array.Copy(buffer, index, data_type, 0, 4);
                int size_success = BitConverter.ToInt32(data_type, 0);
                index += 4;
                byte[] get_hr = new byte[size_success];
                Array.Copy(buffer, index, get_hr, 0, size_success);
                int hr = BitConverter.ToInt32(get_hr, 0);
                index += size_success;
                //Get the device count.
                byte[] size_data = new byte[4];
                Array.Copy(buffer, index, size_data, 0, 4);
                // Second field is the adapter count, itself length-prefixed like the other fields.
                int size = BitConverter.ToInt32(size_data, 0);
                index += 4;
                byte[] device_count = new byte[size];
                Array.Copy(buffer, index, device_count, 0, size);
                int device_num = BitConverter.ToInt32(device_count, 0);
                index += size;
                if (device_num == 0)
                {
                    // With no adapters the toggle and combo box are disabled and the Wi-Fi error
                    // text shown, whichever thread this continuation runs on.
                    Log.LogWrite(_host.Log, LogType.ERROR, "InitHostedNetworkDevicesAsync", "No network device exists.");
                    if (_radioBtn.Dispatcher.CheckAccess())
                    {
                        _radioBtn.IsChecked = false;
                        _radioBtn.IsEnabled = false;
                        information_border.combobox_NetworkSharing.IsEnabled = false;
                        _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_NetworkSharing_WiFi_ErrofInfo"));
                        _host.ShowErrInfoUI(_pluginID);
                    }
                    else
                    {
                        _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                        {
                            _radioBtn.IsChecked = false;
                            _radioBtn.IsEnabled = false;
                            information_border.combobox_NetworkSharing.IsEnabled = false;
                            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_NetworkSharing_WiFi_ErrofInfo"));
                            _host.ShowErrInfoUI(_pluginID);
                        });
                    }
                    return false;
                }
                //Get the device size.
                byte[] device_size_data = new byte[4];
                Array.Copy(buffer, index, device_size_data, 0, 4);
                // The prefix holds the total byte size of all records, so it is divided by the
                // count: three adapters with a 1200-byte total give 400 bytes each.
                int device_size = BitConverter.ToInt32(device_size_data, 0) / device_num;
                index += 4;
                //Convert bytes into structure based on device size.
                device_info = new DEVICEINFO[device_num];
                // Records are back to back; each slice is marshalled into a DEVICEINFO and index
                // moves forward by the record size.
                for (int i = 0; i < device_num; i++)
                {
                    byte[] each_device = new byte[device_size];
                    Array.Copy(buffer, index, each_device, 0, device_size);
                    device_info[i] = BytesToStruct<DEVICEINFO>(each_device);
                    index = index + device_size;
                }
                List<DEVICEINFO_P> devInfoList = new List<DEVICEINFO_P>();
                // Reset here so a scan that finds no native 802.11 adapter leaves the flag false
                // even if an earlier scan set it.
                _isWiFiSupport = false;
                // Order the device list.
                foreach (DEVICEINFO device in device_info)
                {
                    // Priority ranks the combo box order after sorting: Ethernet-type 0, 802.3
                    // medium 1, native 802.11 Wi-Fi 2, wireless WAN 4.
                    DEVICEINFO_P devInfoItem = new DEVICEINFO_P();
                    //Ethernet
                    if (device.MediaType == IF_TYPE_ETHERNET_CSMACD)
                    {
                        // The Ethernet media-type check comes before the virtual check, so an
                        // Ethernet-type adapter is kept even when flagged virtual.
                        devInfoItem.deviceinfo = device;
                        devInfoItem.priority = 0;
                    }
                    else if (device.IsVirtual)
                    {
                        // Virtual adapters of other types are skipped entirely.
                        continue;
                    }
                    else if (device.PhysicalMediumType == (uint)TsDotNetLib.PInvoke.PhysicalMediumType.NdisPhysicalMediumBluetooth)
                    {
                        // The continue means Bluetooth adapters are skipped like virtual ones and
                        // never reach the list.
                        devInfoItem.deviceinfo = device;
                        devInfoItem.priority = 3;
                        continue;
                    }
                    else if (device.PhysicalMediumType == (uint)TsDotNetLib.PInvoke.PhysicalMediumType.NdisPhysicalMedium802_3)
                    {
                        devInfoItem.deviceinfo = device;
                        devInfoItem.priority = 1;
                    }
                    else if (device.PhysicalMediumType == (uint)TsDotNetLib.PInvoke.PhysicalMediumType.NdisPhysicalMediumNative802_11)
                    {
                        // A native 802.11 adapter is what the hosted network needs, so finding one
                        // is recorded whether or not it has internet.
                        _isWiFiSupport = true;
                        devInfoItem.deviceinfo = device;
                        devInfoItem.priority = 2;
                    }
                    else if (device.PhysicalMediumType == (uint)TsDotNetLib.PInvoke.PhysicalMediumType.NdisPhysicalMediumWirelessWan)
                    {
                        //3G
                        devInfoItem.deviceinfo = device;
                        // Wireless WAN adapters get the lowest rank used here, so they appear
                        // last.
                        devInfoItem.priority = 4;
                    }
                    // Only adapters with internet access are offered, since they are the ones
                    // whose connection can be shared; the Wi-Fi flag above is set regardless.
                    if (device.IsInternetAvailable)
                    {
                        devInfoList.Add(devInfoItem);
                    }
                }
                // Without a native Wi-Fi adapter the scan ends here, before the combo box is
                // cleared, so its earlier items remain.
                if (!_isWiFiSupport)
                {
                    Log.LogWrite(_host.Log, LogType.ERROR, "InitHostedNetworkDevicesAsync", "No Wi-Fi device found.");
                    return false;
                }
                if (_radioBtn.Dispatcher.CheckAccess())
                {
                    // Clearing is queued before the later adds; BeginInvoke calls at the same
                    // priority run in posting order, so the clear always lands before the new
                    // items.
                    information_border.combobox_NetworkSharing.Items.Clear();
                }
                else
                {
                    _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                    {
                        information_border.combobox_NetworkSharing.Items.Clear();
                    });
                }
                // Radio off: toggle and combo box are disabled with the Wi-Fi error. This branch
                // does not return, so the combo box is still filled below.
                if (!_isWifiAvailable)
                {
                    Log.LogWrite(_host.Log, LogType.FileOnly, "InitHostedNetworkDevicesAsync", "Wi-Fi not available, show error.");
                    if (_radioBtn.Dispatcher.CheckAccess())
                    {
                        _radioBtn.IsChecked = false;
                        _radioBtn.IsEnabled = false;
                        information_border.combobox_NetworkSharing.IsEnabled = false;
                        _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_NetworkSharing_WiFi_ErrofInfo"));
                        _host.ShowErrInfoUI(_pluginID);
                    }
                    else
                    {
                        _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                        {
                            _radioBtn.IsChecked = false;
                            _radioBtn.IsEnabled = false;
                            information_border.combobox_NetworkSharing.IsEnabled = false;
                            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_NetworkSharing_WiFi_ErrofInfo"));
                            _host.ShowErrInfoUI(_pluginID);
                        });
                    }
                }
                else if (devInfoList.Count == 0)
                {
                    // No adapter with internet: the combo box stays disabled and the method
                    // returns true before any items are added, so the state query still runs
                    // afterwards.
                    Log.LogWrite(_host.Log, LogType.FileOnly, "InitHostedNetworkDevicesAsync", "Wi-Fi available but no internet.");
                    if (_radioBtn.Dispatcher.CheckAccess())
                    {
                        if (!_netsharingAutoOn)
                        {
                            _radioBtn.IsChecked = false;
                            _radioBtn.IsEnabled = false;
                            _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_NetworkSharing_Internet_ErrofInfo"));
                            _host.ShowErrInfoUI(_pluginID);
                        }
                        else
                        {
                            _radioBtn.IsEnabled = true;
                        }
                        information_border.combobox_NetworkSharing.IsEnabled = false;
                    }
                    else
                    {
                        _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                        {
                            if (!_netsharingAutoOn)
                            {
                                _radioBtn.IsChecked = false;
                                _radioBtn.IsEnabled = false;
                                _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_NetworkSharing_Internet_ErrofInfo"));
                                _host.ShowErrInfoUI(_pluginID);
                            }
                            else
                            {
                                _radioBtn.IsEnabled = true;
                            }
                            information_border.combobox_NetworkSharing.IsEnabled = false;
                        });
                    }
                    return true;
                }
                else
                {
                    // Normal case: enable the toggle and hide any earlier error text.
                    if (_radioBtn.Dispatcher.CheckAccess())
                    {
                        _radioBtn.IsEnabled = true;
                        _host.HideErrInfoUI(_pluginID);
                    }
                    else
                    {
                        _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                        {
                            _radioBtn.IsEnabled = true;
                            _host.HideErrInfoUI(_pluginID);
                        });
                    }
                }
                // Ascending sort by priority, so with an Ethernet (0) and a Wi-Fi (2) adapter the
                // Ethernet one is listed first.
                devInfoList.Sort((DEVICEINFO_P x, DEVICEINFO_P y) => x.priority.CompareTo(y.priority));
                if (devInfoList.Count > 0)
                {
                    if (_radioBtn.Dispatcher.CheckAccess())
                    {
                        information_border.combobox_NetworkSharing.SelectedIndex = 0;
                    }
                    else
                    {
                        _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                        {
                            information_border.combobox_NetworkSharing.SelectedIndex = 0;
                        });
                    }
                }
                // Each adapter is added as a name/GUID pair; the GUID is what the toggle handler
                // reads as SelectedValue. An adapter flagged as currently shared becomes the
                // selection, and if several are flagged the last one added wins.
                foreach (DEVICEINFO_P devInfoItem in devInfoList)
                {
                    if (_radioBtn.Dispatcher.CheckAccess())
                    {
                        int index2 = information_border.combobox_NetworkSharing.Items.Add(new KVWrapper<string, Guid>(devInfoItem.deviceinfo.devName, devInfoItem.deviceinfo.devGuid));
                        if (devInfoItem.deviceinfo.IsShareEnalbe)
                        {
                            information_border.combobox_NetworkSharing.SelectedIndex = index2;
                        }
                    }
                    else
                    {
                        // The foreach variable is fresh per iteration, so each queued delegate
                        // adds its own adapter rather than the last one.
                        _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                        {
                            int index2 = information_border.combobox_NetworkSharing.Items.Add(new KVWrapper<string, Guid>(devInfoItem.deviceinfo.devName, devInfoItem.deviceinfo.devGuid));
                            if (devInfoItem.deviceinfo.IsShareEnalbe)
                            {
                                information_border.combobox_NetworkSharing.SelectedIndex = index2;
                            }
                        });
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, "InitHostedNetworkDevicesAsync", "An error occurred: " + e.Message);
                //Do not set loading icon, wait device reset
            }
            return false;
        }

        /// <summary>
        /// Blocking wrapper around the state query; exceptions are logged and give false.
        /// </summary>
        private bool InitHostedNetworkState()
        {
            try
            {
                var awaiter = InitHostedNetworkStateAsync().GetAwaiter();
                return awaiter.GetResult();
            }
            catch (Exception e)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + e.Message);
            }
            //Do not set loading icon, wait device reset
            return false;
        }

        /// <summary>
        /// Asks the agent whether sharing is on and mirrors it in the toggle. While it is on, the
        /// combo box and both text boxes are locked so the active settings cannot be edited.
        /// </summary>
        private async Task<bool> InitHostedNetworkStateAsync()
        {
            try
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, "InitHostedNetworkStateAsync", "Entering");
                //skip state
                int index = 0x1;
                // The lambda fills and returns this same buffer; the continuation may run off the
                // UI thread because of ConfigureAwait(false).
                byte[] buffer = new byte[512];
                buffer = await Task.Run(() =>
                {
                    using NamedPipeClientStream client = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                    client.Connect(3000);
                    SendCommandByNamedPipe(client, (UInt32)IPCMethods.Command.CommandLUIDSWstatus);
                    client.Read(buffer, 0, buffer.Length);
                    client.Close();
                    return buffer;
                }).ConfigureAwait(false);
                //get real success
                byte[] data_type1 = new byte[4];
                // Reply holds a length-prefixed result code, then a length-prefixed boolean for
                // the sharing state; the code is only logged.
                Array.Copy(buffer, index, data_type1, 0, 4);
                int size_type = BitConverter.ToInt32(data_type1, 0);
                index += 4;
                byte[] Get_success = new byte[size_type];
                Array.Copy(buffer, index, Get_success, 0, size_type);
                long ret = BitConverter.ToInt32(Get_success, 0);
                index += size_type;
                byte[] data_type2 = new byte[4];
                Array.Copy(buffer, index, data_type2, 0, 4);
                int size_state = BitConverter.ToInt32(data_type2, 0);
                index += 4;
                byte[] get_state = new byte[size_state];
                Array.Copy(buffer, index, get_state, 0, size_state);
                bool state = BitConverter.ToBoolean(get_state, 0);
                Log.LogWrite(_host.Log, LogType.FileOnly, "InitHostedNetworkStateAsync", "r:" + ret.ToString() + " s:" + state.ToString());
                //set up UI
                if (_radioBtn.Dispatcher.CheckAccess())
                {
                    // Setting IsChecked here changes the toggle from code, not from a user click.
                    _radioBtn.IsChecked = state;
                    if (_radioBtn.IsChecked == true)
                    {
                        information_border.combobox_NetworkSharing.IsEnabled = false;
                        information_border.textbox_SSID.IsEnabled = false;
                        information_border.textbox_PWD.IsEnabled = false;
                    }
                    else
                    {
                        // When sharing is off, the combo box is unlocked only if Wi-Fi is
                        // available and the device scan left at least one adapter; the text boxes
                        // are unlocked in either case.
                        if (_isWifiAvailable && information_border.combobox_NetworkSharing.Items.Count != 0)
                        {
                            information_border.combobox_NetworkSharing.IsEnabled = true;
                        }
                        information_border.textbox_SSID.IsEnabled = true;
                        information_border.textbox_PWD.IsEnabled = true;
                    }
                }
                else
                {
                    _radioBtn.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                    {
                        _radioBtn.IsChecked = state;
                        if (_radioBtn.IsChecked == true)
                        {
                            information_border.combobox_NetworkSharing.IsEnabled = false;
                            information_border.textbox_SSID.IsEnabled = false;
                            information_border.textbox_PWD.IsEnabled = false;
                        }
                        else
                        {
                            if (_isWifiAvailable && information_border.combobox_NetworkSharing.Items.Count != 0)
                            {
                                information_border.combobox_NetworkSharing.IsEnabled = true;
                            }
                            information_border.textbox_SSID.IsEnabled = true;
                            information_border.textbox_PWD.IsEnabled = true;
                        }
                    });
                }
                return true;
            }
            catch (Exception e)
            {
                Log.LogWrite(_host.Log, LogType.ERROR, "InitHostedNetworkStateAsync", "An error occurred: " + e.Message);
                //Do not set loading icon, wait device reset
            }
            return false;
        }

        /// <summary>
        /// Nothing is held between calls that needs freeing here, so it only reports success.
        /// </summary>
        public int Release()
        {
            return (Int32)ReturnCode.Success;
        }

        /// <summary>
        /// Host window messages drive refreshes; all four branches act only on older builds, where
        /// the full panel exists.
        /// </summary>
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            //Hosted network is off, Update the information
            if (msg == UICMD_HOSTED_NETWORK_IS_HIDDEN && !isHigherThanTH2)
            {
                // When the hosted network stops, the SSID and key are reloaded from the agent.
                InitHostedNetworkInformation();
            }
            else if (msg == UICMD_NETWORK_CONNECTION_CONNECTIVITY_CHANGED && !isHigherThanTH2)
            {
                Log.LogWrite(_host.Log, LogType.FileOnly, MethodBase.GetCurrentMethod().Name, "(" + nameof(UICMD_NETWORK_CONNECTION_CONNECTIVITY_CHANGED) + ") event");
                // A running loading animation means the toggle handler is mid-request and will
                // refresh itself, so connectivity events are ignored then.
                if (_host.IsLoadingAnimation(_pluginID))
                {
                    return;
                }
                // wParam of 0, or any of the bits in the 0x440 mask, triggers a device rescan,
                // followed by a state read only if the rescan succeeded.
                if (wParam.ToInt64() == 0)
                {
                    if (InitHostedNetworkDevices())
                    {
                        InitHostedNetworkState();
                    }
                }
                else if ((wParam.ToInt64() & 0x00000440) > 0)
                {
                    if (InitHostedNetworkDevices())
                    {
                        InitHostedNetworkState();
                    }
                }
            }
            //Wifi state switch
            else if (msg == UICMD_RADIO_STATUS_CHANGE && !isHigherThanTH2)
            {
                // Only WLAN radio changes matter; an lParam of 0 means the radio is available.
                if (wParam.ToInt64() == (Int64)TsDotNetLib.PInvoke.RadioType.WLAN)
                {
                    Log.LogWrite(_host.Log, LogType.FileOnly, MethodBase.GetCurrentMethod().Name, "(" + nameof(UICMD_RADIO_STATUS_CHANGE) + ") RadioWLAN event");
                    // The flag is updated before rescanning so InitHostedNetworkDevices shows the
                    // Wi-Fi error when the radio went off.
                    _isWifiAvailable = lParam.ToInt64() == 0;
                    if (!_isWifiAvailable)
                    {
                        InitHostedNetworkDevices();
                        return;
                    }
                    // Radio back on: the old error text is cleared first, then a rescan runs
                    // unless a toggle request is in flight.
                    _host.HideErrInfoUI(_pluginID);
                    if (_host.IsLoadingAnimation(_pluginID))
                    {
                        return;
                    }
                    if (InitHostedNetworkDevices())
                    {
                        InitHostedNetworkState();
                    }
                }
            }
            else if (msg == UICMD_HOSTED_NETWORK_STATUS_CHANGE && !isHigherThanTH2)
            {
                // wParam equal to hostednetwork_enable means sharing is on. The toggle and text
                // boxes are set directly, without a dispatcher check, and the combo box is left as
                // it was.
                var ishostenable = wParam.ToInt64() == (Int64)HostedNetworkStatus.hostednetwork_enable;
                _radioBtn.IsChecked = ishostenable;
                information_border.textbox_SSID.IsEnabled = !ishostenable;
                information_border.textbox_PWD.IsEnabled = !ishostenable;
            }
        }

        /// <summary>
        /// async void because it is an event handler; everything runs inside try so failures reach
        /// the catch instead of escaping. The loading animation started here is stopped on every
        /// exit path shown.
        /// </summary>
        private async void radioBtn_RadioChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                _host.HideErrInfoUI(_pluginID);
                ToggleSwitchButton radioBtn = (ToggleSwitchButton)sender;
                _host.StartLoadingAnimation(_pluginID);
                var cmd = radioBtn.IsChecked ? "On" : "Off";
                // Records an "On" or "Off" tracking event before validation, so rejected attempts
                // are tracked too.
                _host.SendTrackEvent(cmd, "FunctionControl", "NetworkSharing");

                //Enable hosted network
                if (radioBtn.IsChecked && (information_border.textbox_SSID.Text.Length < 1 || information_border.textbox_SSID.Text.Length > 32))
                {
                    // Only switching on is validated: the SSID must be 1 to 32 characters and the
                    // password 8 to 63 characters. A bad value unchecks the toggle, shows the
                    // matching error and ends without contacting the agent.
                    radioBtn.IsChecked = false;
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_SSID_ErrorInfo"));
                    _host.ShowErrInfoUI(_pluginID);
                    _host.StopLoadingAnimation(_pluginID);
                    return;
                }
                if (radioBtn.IsChecked && (information_border.textbox_PWD.Text.Length < 8 || information_border.textbox_PWD.Text.Length > 63))
                {
                    radioBtn.IsChecked = false;
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_Password_ErrorInfo"));
                    _host.ShowErrInfoUI(_pluginID);
                    _host.StopLoadingAnimation(_pluginID);
                    return;
                }
                //Prevent multiple clicks until response.
                information_border.combobox_NetworkSharing.IsEnabled = false;
                // Inputs are locked before the request so the user cannot change the adapter, SSID
                // or password while it is pending.
                information_border.textbox_SSID.IsEnabled = false;
                information_border.textbox_PWD.IsEnabled = false;
                //Set network
                var device_guid = information_border.combobox_NetworkSharing.SelectedValue != null ? (Guid)information_border.combobox_NetworkSharing.SelectedValue : Guid.Empty;
                // Toggle, SSID, key and selected adapter GUID are read here on the UI thread,
                // because the Task.Run lambda below runs on a pool thread where the controls
                // cannot be read. No selection gives Guid.Empty.
                var state = radioBtn.IsChecked;
                var ssid = information_border.textbox_SSID.Text;
                var key = information_border.textbox_PWD.Text;
                // No ConfigureAwait here, so the code after this await resumes on the UI thread
                // and touches controls directly.
                long ret = await Task.Run(() =>
                {
                    NamedPipeClientStream client = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                    client.Connect(3000);
                    // Switching on takes two connections: the first sends the SSID and key,
                    // WaitForPipeDrain waits until the agent has read them, then a new connection
                    // carries the set command.
                    if (state)
                    {
                        //set up the SSID and KEY
                        SendCommandByNamedPipe(client, (UInt32)IPCMethods.Command.CommandLUIDWConnect, ssid, key);
                        client.WaitForPipeDrain();
                        client.Close();
                        client = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                        client.Connect(3000);
                    }
                    // Switching off skips the SSID/key step and sends only the set command with
                    // the adapter GUID and the desired state.
                    SendCommandByNamedPipe(client, (UInt32)IPCMethods.Command.CommandSetHostedNetWork, device_guid, state);
                    // The reply uses the same layout as the queries: byte 0 skipped, then a
                    // length-prefixed result code where 0 means success.
                    int index = 1;
                    byte[] buffer = new byte[512];
                    client.Read(buffer, 0, buffer.Length);
                    byte[] sizeTypeData = new byte[4];
                    Array.Copy(buffer, index, sizeTypeData, 0, 4);
                    int sizeType = BitConverter.ToInt32(sizeTypeData, 0);
                    index += 4;
                    byte[] getSuccessData = new byte[sizeType];
                    Array.Copy(buffer, index, getSuccessData, 0, sizeType);
                    long success = BitConverter.ToInt32(getSuccessData, 0);
                    index += sizeType;
                    client.Close();
                    return success;
                });
                // A nonzero code flips the toggle back and unlocks inputs to match the restored
                // position, then shows the control error.
                if (ret != 0)
                {
                    radioBtn.IsChecked = !radioBtn.IsChecked;
                    information_border.combobox_NetworkSharing.IsEnabled = !radioBtn.IsChecked;
                    information_border.textbox_SSID.IsEnabled = !radioBtn.IsChecked;
                    information_border.textbox_PWD.IsEnabled = !radioBtn.IsChecked;
                    _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                    _host.ShowErrInfoUI(_pluginID);
                    Log.LogWrite(_host.Log, LogType.ERROR, "radioBtn_RadioChanged", "Failed to set Network Sharing status.");
                    _host.StopLoadingAnimation(_pluginID);
                    return;
                }
                // On success the inputs follow the requested state: locked when sharing is on,
                // unlocked when off.
                information_border.combobox_NetworkSharing.IsEnabled = !state;
                information_border.textbox_SSID.IsEnabled = !state;
                information_border.textbox_PWD.IsEnabled = !state;
                // The state is reread first, and the adapter list only when that worked; these
                // calls may queue UI updates through the dispatcher that run after this handler
                // goes on.
                bool success2 = await InitHostedNetworkStateAsync();
                if (success2)
                {
                    await InitHostedNetworkDevicesAsync();
                }
                _host.StopLoadingAnimation(_pluginID);
                // If the radio went off meanwhile, the toggle and combo box are locked but the
                // SSID and password stay editable.
                if (!_isWifiAvailable)
                {
                    _radioBtn.IsEnabled = false;
                    _radioBtn.IsChecked = false;
                    information_border.combobox_NetworkSharing.IsEnabled = false;
                    information_border.textbox_SSID.IsEnabled = true;
                    information_border.textbox_PWD.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // On an exception the inputs are unlocked or locked to match whatever position the
                // toggle is in now.
                information_border.combobox_NetworkSharing.IsEnabled = !_radioBtn.IsChecked;
                information_border.textbox_SSID.IsEnabled = !_radioBtn.IsChecked;
                information_border.textbox_PWD.IsEnabled = !_radioBtn.IsChecked;
                _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_RadioControlError"));
                _host.ShowErrInfoUI(_pluginID);
                _host.StopLoadingAnimation(_pluginID);
                Log.LogWrite(_host.Log, LogType.ERROR, "radioBtn_RadioChanged", "An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// The getter reloads the localized name each time, so a value given to the setter is
        /// replaced on the next read.
        /// </summary>
        public String PluginName
        {
            get
            {
                _pluginName = _host.GetStringByKey("MUI_NetworkSharing");
                return _pluginName;
            }
            set
            {
                _pluginName = value;
            }
        }

        /// <summary>
        /// Picks the tooltip text by the build check made in Initialize; read before Initialize,
        /// the flag is still false and the older text is used. A value given to the setter is
        /// replaced on the next read.
        /// </summary>
        public String PluginDescription
        {
            get
            {
                if (isHigherThanTH2)
                {
                    _pluginDescription = _host.GetStringByKey("MUI_NetworkSharing_RS_Tootip");
                }
                else
                {
                    _pluginDescription = _host.GetStringByKey("MUI_NetworkSharing_Info");
                }
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }

        /// <summary>
        /// Always false, so the notification flag below has no effect on this plugin.
        /// </summary>
        public bool CanNotify
        {
            get { return false; }
        }

        public bool NotificationEnabled
        {
            get
            {
                return _toastEnabled;
            }
            set
            {
                _toastEnabled = value;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Uses the product version of cmd.exe from the system folder as the OS version. True only
        /// for major version 10 with a build part above 10586: 10.0.14393 gives true, 10.0.10586
        /// gives false.
        /// </summary>
        public bool OSVersionHigherThanTH2()
        {
            var cmd = Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\cmd.exe";
            FileVersionInfo ver = FileVersionInfo.GetVersionInfo(cmd);
            var productMajor = ver.ProductMajorPart;
            var productBuildMajor = ver.ProductBuildPart;
            if (productMajor == 10 && productBuildMajor > 10586)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts the link's target URI, the mobile hotspot settings page set in Initialize,
        /// through Process.Start.
        /// </summary>
        private void RequestNavigateHandler(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        #endregion
    }
}
