/*
 * Serves as the program's entry point: it builds the WPF App, loads a localized resource
 * dictionary, exits for guest or domain-guest accounts, and then picks a window from the command
 * line. With "-msg check" or "-msg warning" it shows only the matching InformationDialog.
 * Otherwise it allows a single instance through a named mutex and runs SwitchLockWindow. The
 * domain-guest test walks the groups in the current process token through P/Invoke into advapi32,
 * turning each group SID into its string form.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Reflection;
using System.Globalization;
using System.Windows.Threading;
using TsDotNetLib;

namespace SwitchLock
{
    public class Startup
    {

        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        /// <summary>
        /// Managed view of the native token-groups buffer; it is used only with Marshal.OffsetOf to
        /// find where the group array starts, not to marshal the whole buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_GROUPS
        {
            [    MarshalAs(UnmanagedType.U4)]
            public UInt32 GroupCount;
            [    MarshalAs(UnmanagedType.ByValArray, SizeConst = ANYSIZE_ARRAY)]
            public SID_AND_ATTRIBUTES[] Groups;
        }

        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin
        }
        [DllImport("advapi32.dll", EntryPoint = "ConvertSidToStringSid", SetLastError = true)]
        private static extern bool externConvertSidToStringSid(IntPtr lpSid, ref IntPtr lpStringSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, out uint ReturnLength);

        private const int ANYSIZE_ARRAY = 100;

        public static bool IsActivate = true;

        /// <summary>
        /// Kept in a static field so the named mutex stays referenced for the life of the process.
        /// </summary>
        private static Mutex s_Mutex;

        const string QUICKACCESS_REG_PATH = "SOFTWARE\\OEM\\Quick Access";

        [STAThread]
        public static void Main(string[] args)
        {
            App app = new App();
            app.InitializeComponent();
            ResourceDictionary resourcedictionary = null;
            try
            {
                // CurrentUICulture.Parent gives the neutral culture, so fr-FR yields fr and loads
                // MUI/fr.xaml; if that dictionary cannot be loaded, the exception is caught and
                // the English dictionary is used.
                resourcedictionary = Application.LoadComponent(new Uri(@"/SwitchLockWindow;component/MUI/" + System.Globalization.CultureInfo.CurrentUICulture.Parent.Name + ".xaml", UriKind.Relative)) as ResourceDictionary;
            }
            catch
            {
                resourcedictionary = Application.LoadComponent(new Uri(@"/SwitchLockWindow;component/MUI/en.xaml", UriKind.Relative)) as ResourceDictionary;
            }
            // The loaded dictionary replaces app.Resources as a whole, so every TryFindResource
            // call in the windows reads its strings from it.
            app.Resources = resourcedictionary;
            // Guest and domain-guest users get no window at all; the process just returns.
            if (IsGuest() || IsDomainGuest)
            {
                return;
            }

            // Both arguments must be present; a single argument or any other pair falls through to
            // the normal single-instance start.
            if (args.Length > 1)
            {
                if (args[0] == "-msg" && args[1] == "check")
                {
                    app.Run(new InformationDialog(InfoDialogStyle.CheckInfoDetail));
                    return;
                }
                if (args[0] == "-msg" && args[1] == "warning")
                {
                    app.Run(new InformationDialog(InfoDialogStyle.WarningInfo));
                    return;
                }
            }

            bool createdNew = false;
            // The mutex name is the assembly's Guid attribute value; First throws if the assembly
            // has no such attribute.
            var attr = (System.Runtime.InteropServices.GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false).First();
            string mutexName = attr.Value;
            s_Mutex = new Mutex(true, mutexName, out createdNew);

            // A second process opens the existing mutex without owning it, and the zero-timeout
            // wait returns false at once, so it exits. The first process already owns the mutex
            // from the constructor, so its wait succeeds.
            if (!s_Mutex.WaitOne(0, false))
            {
                return;
            }
            app.Run(new SwitchLockWindow());
        }

        /// <summary>
        /// True when any group in the current token has a string SID that starts with S-1-5-21 and
        /// ends with -514.
        /// </summary>
        public static bool IsDomainGuest
        {
            get
            {
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
                {
                    uint ReturnLength = 0;
                    // The first call passes no buffer and serves only to learn the required size
                    // in ReturnLength; the second call fills a buffer of that size.
                    GetTokenInformation(currentIdentity.Token, TOKEN_INFORMATION_CLASS.TokenGroups, IntPtr.Zero, ReturnLength, out ReturnLength);
                    IntPtr Groups = Marshal.AllocHGlobal((int)ReturnLength);
                    try
                    {
                        if (GetTokenInformation(currentIdentity.Token, TOKEN_INFORMATION_CLASS.TokenGroups, Groups, ReturnLength, out ReturnLength))
                        {
                            // The buffer starts with the group count, followed by the
                            // SID_AND_ATTRIBUTES entries, which are stepped through by adding
                            // their marshaled size to the pointer.
                            uint Count = (uint)Marshal.ReadInt32(Groups);
                            IntPtr SIDAndAttributes = (IntPtr)(Groups.ToInt64() + Marshal.OffsetOf(typeof(TOKEN_GROUPS), "Groups").ToInt64());
                            for (int i = 0; i < Count; i++)
                            {
                                SID_AND_ATTRIBUTES sidWithAttributes = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(SIDAndAttributes, typeof(SID_AND_ATTRIBUTES));
                                string Sid = ConvertSidToStringSid(ref sidWithAttributes.Sid);
                                if ((Sid.EndsWith("-514") && Sid.StartsWith("S-1-5-21")))
                                {
                                    return true;
                                }
                                SIDAndAttributes = (IntPtr)(SIDAndAttributes.ToInt64() + Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES)));
                            }
                        }
                    }
                    finally
                    {
                        // The buffer is released on every path, including the early return from
                        // inside the loop.
                        Marshal.FreeHGlobal(Groups);
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Returns the string form of a SID, or an empty string if the conversion call fails.
        /// </summary>
        private static string ConvertSidToStringSid(ref IntPtr Sid)
        {
            string Return = "";
            IntPtr StringSid = IntPtr.Zero;
            if (externConvertSidToStringSid(Sid, ref StringSid))
            {
                Return = Marshal.PtrToStringAnsi(StringSid);
            }
            Marshal.FreeHGlobal(StringSid);
            return Return;
        }

        /// <summary>
        /// Checks whether the current Windows identity belongs to the built-in Guests role.
        /// </summary>
        public static bool IsGuest()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                var principal = new WindowsPrincipal(identity);

                if (principal.IsInRole(WindowsBuiltInRole.Guest))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
