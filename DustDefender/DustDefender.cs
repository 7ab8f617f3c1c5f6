/*
 * Builds an action button and a "more info" link, hands them to the IQuickAccess host, and starts
 * a service-side action over named pipes when the button is clicked. Initialize reads the BIOS
 * version once and sets is_bios_larger_equal_2_62. That flag later picks both the argument sent on
 * click and which byte of the startup status reply is checked. The busy state is shared through
 * FanTableState: clicks, host window messages and the startup query set it, and
 * FanTableStateChanged turns it into the button's enabled state and the host's loading animation.
 * InitialUIState queries the service at startup and on certain host messages, and it can only move
 * the UI into the busy state.
 */
using System;
using System.Threading.Tasks;
using QuickAccess;
using TsDotNetLib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.IO.Pipes;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;

namespace DustDefender
{
    /// <summary>
    /// Plugin object driven by the host. Initialize must run first, because the handlers, property
    /// getters and InitialUIState all use _host or button_cleannow.
    /// </summary>
    public class DustDefender : IPlugin
    {
        #region global variable
        /// <summary>
        /// Key read by InitialUIState. The BIOS version is read from the host's QuickAccessRegPath
        /// instead.
        /// </summary>
        protected const string QUICKACCESS_REG_PATH = "SOFTWARE\\OEM\\Quick Access";
        /// <summary>
        /// Used both as the registry value that gates the startup status query and as the label of
        /// the click tracking event.
        /// </summary>
        protected const String DUSTDEFENDER_REG_VALUE = "DustDefender";
        private const String REG_VALUE_PLATFORM = "Platform";
        private const string REG_VALUE_BIOS_VERSION = "BIOS_Version";
        private IQuickAccess _host;
        private int _pluginID;
        private string _pluginName;
        private string _pluginDescription;
        private Button button_cleannow;
        /// <summary>
        /// Written only in Initialize. It selects the argument sent on click and which byte of the
        /// startup reply holds the busy flag.
        /// </summary>
        private Boolean is_bios_larger_equal_2_62 = false;
        /// <summary>
        /// Shared busy state. While State is true the button stays disabled and the host's loading
        /// animation runs.
        /// </summary>
        private TypeStatus _FanTableState = new TypeStatus();
        private bool _toastEnabled = true;
        #endregion

        public TypeStatus FanTableState
        {
            get { return _FanTableState; }
            private set { _FanTableState = value; }
        }

        public int Initialize(IQuickAccess host, int pluginID)
        {
            _host = host;
            _pluginID = pluginID;

            // The version must be exactly "major.minor". For example, "2.62" gives major 2 and
            // minor 62, so the flag is set, and "3.01" sets it through the major check. "2.7"
            // compares minor 7 numerically, so the flag stays false. "2.62.1" has three parts and
            // leaves the flag false.
            string bios_version = Registry.GetStringLM(_host.QuickAccessRegPath, REG_VALUE_BIOS_VERSION);
            if (bios_version != null)
            {
                string[] version_parts = bios_version.Split(new char[] { '.' });
                if (version_parts.Length == 2)
                {
                    // int.Parse throws FormatException for a non-numeric part, and nothing in
                    // Initialize catches it.
                    int major = int.Parse(version_parts[0]);
                    int minor = int.Parse(version_parts[1]);
                    if (major > 2)
                    {
                        is_bios_larger_equal_2_62 = true;
                    }
                    else if (major == 2 && minor >= 62)
                    {
                        is_bios_larger_equal_2_62 = true;
                    }
                }
            }

            StackPanel panel_custom = new StackPanel();
            panel_custom.Orientation = Orientation.Vertical;

            // Kept in a field because FanTableStateChanged and InitialUIState enable and disable
            // it later. Its template below draws only the content text.
            button_cleannow = new Button()
            {
                Focusable = false,
                FontFamily = (FontFamily)_host.ResourceDict["SubtitleFontFamily"],
                FontSize = (double)_host.ResourceDict["DefaultlFontSize"],
                Content = _host.GetStringByKey("MUI_CleanNow_Button")
            };
            button_cleannow.Click += new RoutedEventHandler(button_cleannow_click);

            Button button_moreinfo = new Button()
            {
                Focusable = false,
                FontFamily = (FontFamily)_host.ResourceDict["SubtitleFontFamily"],
                FontSize = (double)_host.ResourceDict["DefaultlFontSize"],
                Content = _host.GetStringByKey("MUI_MoreInfo")
            };
            button_moreinfo.Click += new RoutedEventHandler(Button_CleanNow_info_Click);

            Style style_moreinfo = new Style();
            Style style_cleannow = new Style();

            // The more-info link switches to the brand color while pressed and otherwise uses the
            // base color. It also gets a hand cursor and no focus rectangle.
            style_moreinfo.Triggers.Add(new Trigger()
            {
                Property = ButtonBase.IsPressedProperty,
                Value = true,
                Setters = { new Setter() { Property = Control.ForegroundProperty, Value = (Brush)_host.ResourceDict["BrandColorB"] } }
            });
            style_moreinfo.Setters.Add(new Setter() { Property = FrameworkElement.FocusVisualStyleProperty, Value = null });
            style_moreinfo.Setters.Add(new Setter() { Property = Control.ForegroundProperty, Value = (Brush)_host.ResourceDict["BaseColorB"] });
            style_moreinfo.Setters.Add(new Setter() { Property = FrameworkElement.CursorProperty, Value = Cursors.Hand });

            // Replaces the button chrome with an underlined, wrapping TextBlock bound to Content,
            // so the button renders as a text link.
            ControlTemplate template_moreinfo = new ControlTemplate() { TargetType = typeof(Button) };
            FrameworkElementFactory text_moreinfo = new FrameworkElementFactory(typeof(TextBlock));
            text_moreinfo.Name = "TextBlock";
            text_moreinfo.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
            text_moreinfo.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            text_moreinfo.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text_moreinfo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            text_moreinfo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            text_moreinfo.SetValue(FrameworkElement.HeightProperty, new TemplateBindingExtension(FrameworkElement.HeightProperty));
            text_moreinfo.SetValue(FrameworkElement.WidthProperty, new TemplateBindingExtension(FrameworkElement.WidthProperty));
            text_moreinfo.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 0));
            template_moreinfo.VisualTree = text_moreinfo;

            ControlTemplate template_cleannow = new ControlTemplate() { TargetType = typeof(Button) };
            style_cleannow.Triggers.Add(new Trigger()
            {
                Property = ButtonBase.IsPressedProperty,
                Value = true,
                Setters = { new Setter() { Property = Control.ForegroundProperty, Value = (Brush)_host.ResourceDict["BrandColorB"] } }
            });
            // The disabled state uses the same brand color as the pressed state, so a running
            // action looks like a held-down button.
            style_cleannow.Triggers.Add(new Trigger()
            {
                Property = UIElement.IsEnabledProperty,
                Value = false,
                Setters = { new Setter() { Property = Control.ForegroundProperty, Value = (Brush)_host.ResourceDict["BrandColorB"] } }
            });
            style_cleannow.Setters.Add(new Setter() { Property = Control.ForegroundProperty, Value = (Brush)_host.ResourceDict["BaseColorB"] });

            FrameworkElementFactory text_cleannow = new FrameworkElementFactory(typeof(TextBlock));
            text_cleannow.Name = "TextBlock";
            text_cleannow.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
            text_cleannow.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text_cleannow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            text_cleannow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            text_cleannow.SetValue(FrameworkElement.HeightProperty, new TemplateBindingExtension(FrameworkElement.HeightProperty));
            text_cleannow.SetValue(FrameworkElement.WidthProperty, new TemplateBindingExtension(FrameworkElement.WidthProperty));
            text_cleannow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 0));
            template_cleannow.VisualTree = text_cleannow;

            style_moreinfo.Setters.Add(new Setter() { Property = Control.TemplateProperty, Value = template_moreinfo });
            button_moreinfo.Style = style_moreinfo;
            style_cleannow.Setters.Add(new Setter() { Property = Control.TemplateProperty, Value = template_cleannow });
            button_cleannow.Style = style_cleannow;

            // Only the link goes into the custom panel; the action button is handed to the host
            // separately as the controller UI.
            panel_custom.Children.Add(button_moreinfo);

            // Must follow the creation of button_cleannow, because InitialUIState may disable it.
            // It is async void, so its synchronous pipe Connect runs before Initialize continues
            // and can wait up to three seconds.
            InitialUIState();

            _host.SetPluginControllerUI(_pluginID, button_cleannow);
            _host.SetPluginCustomUI(_pluginID, panel_custom);
            return 0;
        }

        public int Release()
        {
            return 0;
        }

        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Messages 0x8002 and 0x8009 re-run the startup status query.
            if (msg == 0x8002u || msg == 0x8009u)
            {
                InitialUIState();
                return;
            }
            if (msg == 0x8008u)
            {
                FanTableState.Type = 0x8008;
                // Any nonzero lParam marks the action as running and a zero lParam marks it
                // finished. After a successful click, this is the only shown path that re-enables
                // the button.
                FanTableState.State = lParam.ToInt64() != 0;
                FanTableStateChanged();
            }
        }

        public string PluginName
        {
            get
            {
                // Each read fetches the localized string again, so a value assigned through the
                // setter is replaced on the next read.
                _pluginName = _host.GetStringByKey("MUI_CleanNow");
                return _pluginName;
            }
            set { _pluginName = value; }
        }

        public string PluginDescription
        {
            get
            {
                _pluginDescription = _host.GetStringByKey("MUI_CleanNow_Info");
                return _pluginDescription;
            }
            set { _pluginDescription = value; }
        }

        public bool CanNotify
        {
            get { return false; }
        }

        public bool NotificationEnabled
        {
            get { return _toastEnabled; }
            set { _toastEnabled = value; }
        }

        /// <summary>
        /// Parses hex color text with an optional '#'. Lengths 3 and 4 are shorthand (ARGB order
        /// for 4), and lengths 6 and 8 are full bytes with alpha first.
        /// </summary>
        public static Color ColorFromString(string htmlColor)
        {
            htmlColor = htmlColor.Replace("#", "");
            byte alpha = 255;
            byte red = 0;
            byte green = 0;
            byte blue = 0;
            // Any other length, including an empty string, matches no case and returns opaque
            // black (alpha 255, RGB 0).
            switch (htmlColor.Length)
            {
                case 3:
                    // A shorthand digit is multiplied by 0x11 to repeat it. For "#F80", F gives
                    // 15×17=255, 8 gives 8×17=136 and 0 gives 0.
                    red = (byte)(0x11 * byte.Parse(htmlColor.Substring(0, 1), NumberStyles.HexNumber));
                    green = (byte)(0x11 * byte.Parse(htmlColor.Substring(1, 1), NumberStyles.HexNumber));
                    blue = (byte)(0x11 * byte.Parse(htmlColor.Substring(2, 1), NumberStyles.HexNumber));
                    break;
                case 4:
                    alpha = (byte)(0x11 * byte.Parse(htmlColor.Substring(0, 1), NumberStyles.HexNumber));
                    red = (byte)(0x11 * byte.Parse(htmlColor.Substring(1, 1), NumberStyles.HexNumber));
                    green = (byte)(0x11 * byte.Parse(htmlColor.Substring(2, 1), NumberStyles.HexNumber));
                    blue = (byte)(0x11 * byte.Parse(htmlColor.Substring(3, 1), NumberStyles.HexNumber));
                    break;
                case 6:
                    red = byte.Parse(htmlColor.Substring(0, 2), NumberStyles.HexNumber);
                    green = byte.Parse(htmlColor.Substring(2, 2), NumberStyles.HexNumber);
                    blue = byte.Parse(htmlColor.Substring(4, 2), NumberStyles.HexNumber);
                    break;
                case 8:
                    alpha = byte.Parse(htmlColor.Substring(0, 2), NumberStyles.HexNumber);
                    red = byte.Parse(htmlColor.Substring(2, 2), NumberStyles.HexNumber);
                    green = byte.Parse(htmlColor.Substring(4, 2), NumberStyles.HexNumber);
                    blue = byte.Parse(htmlColor.Substring(6, 2), NumberStyles.HexNumber);
                    break;
            }
            return Color.FromArgb(alpha, red, green, blue);
        }

        /// <summary>
        /// Marks the state busy, sends command 8 to the admin agent pipe, then sends command 13 to
        /// the service pipe and reads a status reply. On success the button stays disabled.
        /// </summary>
        private async void button_cleannow_click(object sender, RoutedEventArgs e)
        {
            try
            {
                _host.SendTrackEvent("Click", "FunctionControl", DUSTDEFENDER_REG_VALUE);
                _host.HideErrInfoUI(_pluginID);
                // Set before any pipe work so the button is disabled and the animation is running
                // even if a later step throws.
                FanTableState.State = true;
                FanTableStateChanged();

                using NamedPipeClientStream client_stream = new NamedPipeClientStream(".", _host.AdminAgentPipeName, PipeDirection.InOut);
                // Throws TimeoutException if no server accepts within 3000 ms. The catch below
                // then resets the busy state.
                client_stream.Connect(3000);
                // Runs the blocking write off the UI thread. The 0 it returns is overwritten by
                // the second reply before it is read.
                int result = await Task.Run(() =>
                {
                    IPCMethods.SendCommandByNamedPipe(client_stream, 8, 0, 0);
                    client_stream.WaitForPipeDrain();
                    Thread.Sleep(100);
                    return 0;
                });
                client_stream.Close();

                using NamedPipeClientStream qa_stream = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                qa_stream.Connect(3000);
                long input = 0;
                // The argument value depends only on the BIOS version check made in Initialize.
                if (is_bios_larger_equal_2_62)
                {
                    input = 263;
                }
                else
                {
                    input = 65799;
                }
                Task<int> task = Task.Run(() =>
                {
                    IPCMethods.SendCommandByNamedPipe(qa_stream, 13, input);
                    qa_stream.WaitForPipeDrain();
                    Byte[] byte_client_buffer = new byte[sizeof(Int32) + (sizeof(Byte) * 5)]; //size: header + "result"
                    qa_stream.Read(byte_client_buffer, 0, byte_client_buffer.Length);
                    // A nine-byte buffer holds the five-byte header plus an Int32 result starting
                    // at offset 5.
                    return BitConverter.ToInt32(byte_client_buffer, 5); //index of 1st response byte in byte_client_buffer, size: header
                });
                result = await task;
                // Only the low byte is tested. For example, a result of 0x1E5 gives low byte 0xE5
                // (229), which counts as an error.
                if ((result & 0xff) != 0) // 0 : no error; else : error
                {
                    FanTableState.State = false;
                    FanTableStateChanged();
                    // Only code 229 shows the localized error text. Other nonzero codes just reset
                    // the busy state.
                    if ((result & 0xff) == 229)
                    {
                        _host.SetErrInfo(_pluginID, _host.GetStringByKey("MUI_CleanNow_Error"));
                        _host.ShowErrInfoUI(_pluginID);
                    }
                }
                qa_stream.Close();
            }
            catch (Exception ex)
            {
                // Any failure (connect timeout, pipe I/O or reply parsing) re-enables the button,
                // stops the animation and logs the message.
                FanTableState.State = false;
                FanTableStateChanged();
                Log.LogWrite(_host.Log, LogType.Error, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        private void Button_CleanNow_info_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The helper executable under the application's base directory is started only
                // when the window message call reports false.
                if (!IPCMethods.SendCommandByWindowMessage(null, "DustDefender ", 0x800Au, 0u, 0))
                {
                    Process.Start(AppDomain.CurrentDomain.BaseDirectory + "\\plugins\\DustDefender\\DustDefenderClean.exe");
                }
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.Error, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns FanTableState.State into UI: true disables the button and starts the host
        /// animation, false does the reverse. Any exception is swallowed.
        /// </summary>
        private void FanTableStateChanged()
        {
            try
            {
                if (button_cleannow.Dispatcher.CheckAccess())
                {
                    if (FanTableState.State)
                    {
                        button_cleannow_color_set(false);
                        _host.StartLoadingAnimation(_pluginID);
                    }
                    else
                    {
                        button_cleannow_color_set(true);
                        _host.StopLoadingAnimation(_pluginID);
                    }
                }
                else
                {
                    // When called off the UI thread, the enabled change is queued to the button's
                    // dispatcher, while the host animation calls are made right away on the
                    // calling thread.
                    button_cleannow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        if (FanTableState.State)
                        {
                            button_cleannow_color_set(false);
                        }
                        else
                        {
                            button_cleannow_color_set(true);
                        }
                    }));
                    if (FanTableState.State)
                    {
                        _host.StartLoadingAnimation(_pluginID);
                    }
                    else
                    {
                        _host.StopLoadingAnimation(_pluginID);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the service for status and, if it reports the action as active, shows the busy UI.
        /// It never re-enables the button, so it cannot clear a busy state.
        /// </summary>
        private async void InitialUIState()
        {
            try
            {
                // The query runs only when the Platform value is not Desktop (1) and the
                // DustDefender value equals 1.
                if ((Registry.CheckLM(QUICKACCESS_REG_PATH, REG_VALUE_PLATFORM, 0) != (int)PLATFORM.Desktop) &&
                    (Registry.CheckLM(QUICKACCESS_REG_PATH, DUSTDEFENDER_REG_VALUE, 0) == 1))
                {
                    using NamedPipeClientStream client_stream = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);
                    client_stream.Connect(3000);

                    int input = 775;
                    Task<Int64> task = Task.Run(() =>
                    {
                        IPCMethods.SendCommandByNamedPipe(client_stream, 14, input);
                        client_stream.WaitForPipeDrain();
                        // A thirteen-byte buffer holds the five-byte header plus an Int64 result
                        // starting at offset 5.
                        Byte[] byte_client_buffer = new byte[sizeof(Int64) + (sizeof(Byte) * 5)]; //size: header + "result"
                        client_stream.Read(byte_client_buffer, 0, byte_client_buffer.Length);
                        return BitConverter.ToInt64(byte_client_buffer, 5); //index of 1st response byte in byte_client_buffer, size: header
                    });
                    Int64 POWER_res = await task;

                    // Reinterprets the signed value bit for bit, so the masks below work even when
                    // the high bit is set.
                    UInt64 res_p1 = unchecked((UInt64)POWER_res);
                    if ((res_p1 & 0xff) == 0) // 0 : no error; else : error
                    {
                        if(is_bios_larger_equal_2_62)
                        {
                            // With the newer BIOS the busy flag is bits 24–31. For example, a
                            // reply of 0x01000000 has low byte 0 and ((0x01000000 & 0xff000000) >>
                            // 24) = 1, so the button is disabled. Older BIOS versions use bits
                            // 8–15 instead.
                            if (((res_p1 & 0xff000000) >> 24) == 1) // check enable or not for dust defender
                            {
                                button_cleannow_color_set(false);
                                _host.StartLoadingAnimation(_pluginID);
                            }
                        }
                        else
                        {
                            if (((res_p1 & 0xff00) >> 8) == 1) // check enable or not for dust defender
                            {
                                button_cleannow_color_set(false);
                                _host.StartLoadingAnimation(_pluginID);
                            }
                        }
                    }
                    client_stream.Close();
                }
            }
            catch (Exception ex)
            {
                Log.LogWrite(_host.Log, LogType.Error, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// bOn maps directly to IsEnabled. With the style's disabled trigger, this also switches
        /// the text to the brand color.
        /// </summary>
        private void button_cleannow_color_set(Boolean bOn)
        {
            if (bOn == true)
            {
                button_cleannow.IsEnabled = true;
            }
            else
            {
                button_cleannow.IsEnabled = false;
            }
        }

        /// <summary>
        /// Holder for the busy state. Type records the message code that last set it.
        /// </summary>
        public class TypeStatus
        {
            public int Type { get; set; }
            public bool State { get; set; }
        }

        /// <summary>
        /// Values compared with the Platform registry entry. Only Desktop changes behavior, by
        /// skipping the startup query.
        /// </summary>
        public enum PLATFORM : int
        {
            Notebook = 0,
            Desktop = 1,
        }
    }
}
