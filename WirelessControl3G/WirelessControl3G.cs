/*
 * Specializes the radio toggle for cellular data and keeps its button in step with radio status
 * broadcasts.
 */
using System;
using QuickAccess;
using TsDotNetLib;
using WirelessControl;


namespace WirelessControl3G
{
    public class WirelessControl3G : WirelessControl.WirelessControl
    {
        public WirelessControl3G()
        {
            RadioClassType = RadioClass.CellularData;
            RadioName = "MUI_3G";
        }


        public override void ProcessMessagePlugin(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case IPCMethods.UICMD_RADIO_STATUS_CHANGE:

                    // hide any error messages
                    _host.HideErrInfoUI(_pluginID);

                    // For this radio's class, lParam 0 checks the button and any other value
                    // unchecks it.
                    if (wParam.ToInt64() == (long)RadioClassType)
                    {
                        _radioBtn.IsChecked = (lParam.ToInt64() == 0);

                        return;
                    }

                    // For wParam 0, lParam 0 enables the button, any other value disables it, and
                    // lParam 1 also unchecks it.
                    if (wParam.ToInt64() == 0)
                    {
                        _radioBtn.IsEnabled = (lParam.ToInt64() == 0);

                        if (lParam.ToInt64() == 1) _radioBtn.IsChecked = false;
                    }

                    break;
                default:
                    break;
            }
        }
    }
}
