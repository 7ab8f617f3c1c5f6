/*
 * Adds one link-style button to a host application's plugin area, and clicking it asks a local
 * background service, over a named pipe, to launch an executable. Initialize must run first,
 * because it stores the host that the button, the click handler and the PluginName getter all
 * depend on. The click handler does the pipe work on a thread-pool task so the UI thread is not
 * blocked. Release and ProcessMessage do nothing, and notifications are reported as unsupported.
 */
using QuickAccess;
using System;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TsDotNetLib;

namespace PowerButtonSupport
{
    /// <summary>
    /// The host calls Initialize before anything else; until then _host is null, so reading
    /// PluginName or logging would throw.
    /// </summary>
    public class PowerButtonSupport:IPlugin
    {
        /// <summary>
        /// Matches the classic Windows path limit of 260 characters, a typical buffer size for
        /// GetModuleFileName.
        /// </summary>
        private const int MAX_PATH = 260;
        /// <summary>
        /// Stored by Initialize and read later for resources, localized strings and the log.
        /// </summary>
        IQuickAccess _host;
        int _pluginID;
        string _pluginName;
        string _pluginDescription;
        /// <summary>
        /// Created in Initialize and handed to the host, which owns its placement.
        /// </summary>
        Button button_showUI;

        /// <summary>
        /// STARTUPINFO is passed by reference, and Win32 requires its cb field to hold the struct
        /// size before the call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateProcess")]
        private static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Copies at most nSize characters into the builder and returns how many were written, or
        /// zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In][MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// Initialize Plugin
        /// </summary>
        /// <param name="host"></param>
        /// <param name="pluginID"></param>
        /// <returns></returns>
        public int Initialize(IQuickAccess host, int pluginID)
        {
            // A failure here, such as a missing resource key or a wrong cast, is logged and
            // swallowed; the button is then never registered.
            try
            {
                _host = host;
                _pluginID = pluginID;

                #region Plugin Controller UI
                StackPanel ctrlUI = new StackPanel();
                ctrlUI.Orientation = Orientation.Vertical;

                // Management Button
                button_showUI = new Button() { Focusable = false, FontFamily = (FontFamily)_host.ResourceDict["SubtitleFontFamily"], FontSize = (double)_host.ResourceDict["DefaultlFontSize"], Content = this._host.GetStringByKey("MUI_ManageSettings") };
                button_showUI.Click += button_showUI_click;

                // Builds the style in code: a hand cursor, a base foreground and no focus
                // rectangle, plus a trigger that recolours the text while the button is pressed.
                Style tempStyle = new Style();
                // While IsPressed is true the foreground becomes the brand brush; on release the
                // trigger stops applying and the BaseColorB setter takes over again.
                tempStyle.Triggers.Add(new Trigger()
                {
                    Property = Button.IsPressedProperty,
                    Value = true,
                    Setters =
                        {
                            new Setter()
                            {
                                Property = Button.ForegroundProperty,
                                Value = (Brush)_host.ResourceDict["BrandColorB"],
                            }
                        }
                })
                ;
                // Combined with Focusable = false, this keeps the dashed keyboard focus rectangle
                // from ever appearing.
                tempStyle.Setters.Add(new Setter() { Property = Button.FocusVisualStyleProperty, Value = null });
                tempStyle.Setters.Add(new Setter() { Property = Button.ForegroundProperty, Value = (Brush)_host.ResourceDict["BaseColorB"] });
                tempStyle.Setters.Add(new Setter() { Property = Button.CursorProperty, Value = Cursors.Hand });

                // Replacing the button chrome with a bare underlined TextBlock makes the control
                // look like a hyperlink while it keeps Click behaviour.
                ControlTemplate tempControlTemplate = new ControlTemplate() { TargetType = typeof(Button) };
                FrameworkElementFactory tempFEFactory = new FrameworkElementFactory(typeof(TextBlock));
                tempFEFactory.Name = "TextBlock";
                tempFEFactory.SetValue(TextBlock.TextDecorationsProperty, TextDecorations.Underline);
                // Content is the localized string, so binding Text to it shows that string
                // directly.
                tempFEFactory.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
                tempFEFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                tempFEFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
                tempFEFactory.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Left);
                // An unset button Height or Width is NaN, so the TextBlock also sizes itself to
                // its text.
                tempFEFactory.SetValue(TextBlock.HeightProperty, new TemplateBindingExtension(Button.HeightProperty));
                tempFEFactory.SetValue(TextBlock.WidthProperty, new TemplateBindingExtension(Button.WidthProperty));
                tempFEFactory.SetValue(TextBlock.MarginProperty, new Thickness(0,0,0,0));
                tempControlTemplate.VisualTree = tempFEFactory;
                tempStyle.Setters.Add(new Setter() { Property = Button.TemplateProperty, Value = tempControlTemplate });
                button_showUI.Style = tempStyle;

                // Registers the button under this plugin's ID as its controller UI.
                _host.SetPluginControllerUI(_pluginID, button_showUI);

                #endregion
            }
            catch (Exception ex)
            {
                TsDotNetLib.Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }

            // Returns 0 whether or not the try block threw.
            return 0;
        }

        /// <summary>
        /// Release Plugin
        /// </summary>
        /// <returns></returns>
        public int Release()
        {
            // Nothing is allocated beyond managed WPF objects, so there is nothing to free.
            return 0;
        }

        /// <summary>
        /// Process Windows Message
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        public void ProcessMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Window messages from the host are ignored.
            return;
        }

        /// <summary>
        /// Click the management button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void button_showUI_click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so an exception escaping it would go unobserved; awaiting
            // the task rethrows pipe failures here, for example the TimeoutException when no
            // server answers within 3000 ms.
            try
            {
                bool rslt = false;

                // Execute the task.
                rslt = await Task.Run(() =>
                {
                    // Create named pipe client stream.
                    using NamedPipeClientStream stream = new NamedPipeClientStream(".", "treadstone_qa_service", PipeDirection.InOut);

                    // Connection to the qa-service.
                    stream.Connect(3000);

                    // Sends the launch command to the service with the executable name and a
                    // numeric argument; the L suffix keeps the boxed value a long rather than an
                    // int.
                    IPCMethods.SendCommandByNamedPipe(stream, (uint)IPCAction.LaunchProcess, new object[] { "ePowerButton_NB.exe", 113L });

                    // Close the stream.
                    stream.Close();

                    // 成功状态.
                    rslt = true;
                    // Reached only when Connect and the send both completed without throwing.
                    return rslt;
                });
            }
            catch (Exception ex)
            {
                TsDotNetLib.Log.LogWrite(_host.Log, LogType.ERROR, MethodBase.GetCurrentMethod().Name, "An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// The name of the plugin
        /// </summary>
        public string PluginName
        {
            get
            {
                // Re-reads the localized name on every get, so anything assigned through the
                // setter is overwritten on the next read.
                _pluginName = _host.GetStringByKey("MUI_PowerButton");
                return _pluginName;
            }
            set
            {
                _pluginName = value;
            }
        }

        /// <summary>
        /// Description of plugin
        /// </summary>
        public string PluginDescription
        {
            get
            {
                // Always yields an empty string; a value set through the setter is discarded here.
                _pluginDescription = "";
                return _pluginDescription;
            }
            set
            {
                _pluginDescription = value;
            }
        }

        /// <summary>
        /// The plugin supports notification or not
        /// </summary>
        public bool CanNotify
        {
            get
            {
                // Constant false; this plugin has no notifications to offer.
                return false;
            }
        }

        /// <summary>
        /// Open or close the notification.
        /// </summary>
        public bool NotificationEnabled
        {
            get
            {
                return false;
            }
            // The assigned value is discarded, so reads stay false.
            set
            {

            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in the order Win32 expects, so they must not be
        /// reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFO
        {
            public UInt32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public UInt32 dwX;
            public UInt32 dwY;
            public UInt32 dwXSize;
            public UInt32 dwYSize;
            public UInt32 dwXCountChars;
            public UInt32 dwYCountChars;
            public UInt32 dwFillAttribute;
            public UInt32 dwFlags;
            /// <summary>
            /// These are 16-bit WORD fields in Win32; declaring them as Int16 keeps the offsets of
            /// the later pointer fields correct.
            /// </summary>
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Filled by CreateProcess; by Win32 rules the caller must close the returned process and
        /// thread handles.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }
    }
}
