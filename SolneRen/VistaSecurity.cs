/*
 * Checks whether the current Windows user has administrator or guest rights, and can start a
 * program elevated through the shell. IsAdminUser does the administrator check by hand: it asks
 * Advapi32 for the token's group list, builds the builtin Administrators SID, and compares each
 * group SID with it. IsAdmin and IsGuest instead ask WindowsPrincipal for role membership. IsAdmin
 * reports true on any system whose major version is below 6. BCM_SETSHIELD and SendMessage are
 * declared so callers can mark a button as needing elevation.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics;
namespace SolneRen
{
    /// <summary>
    /// Static helpers with no instance state; the only process-wide effect is the principal policy
    /// that IsAdminUser sets.
    /// </summary>
    public static class VistaSecurity
    {
        #region Constants and Enums

        public const int BCM_FIRST = 5632;
        /// <summary>
        /// Equals BCM_FIRST plus 12 (5632 + 12). Sent through SendMessage to a button handle, it
        /// shows the elevation shield on that button.
        /// </summary>
        public const int BCM_SETSHIELD = 5644;
        /// <summary>
        /// Fixes the marshalled length of TOKEN_GROUPS.Groups at 100. IsAdminUser never marshals
        /// the whole struct; it only takes the field offset and reads elements one at a time, so
        /// tokens with more groups are still walked.
        /// </summary>
        public const int ANYSIZE_ARRAY = 100;

        public const int SECURITY_NULL_SID_AUTHORITY = 0;
        public const int SECURITY_WORLD_SID_AUTHORITY = 1;
        public const int SECURITY_LOCAL_SID_AUTHORITY = 2;
        public const int SECURITY_CREATOR_SID_AUTHORITY = 3;
        /// <summary>
        /// Written into the last of the six authority bytes to form the NT authority, 5.
        /// </summary>
        public const int SECURITY_NT_AUTHORITY = 5;

        /// <summary>
        /// Sub-authority 32 combined with DOMAIN_ALIAS_RID_ADMINS (0x220 = 544) yields the builtin
        /// Administrators SID S-1-5-32-544.
        /// </summary>
        public const int SECURITY_BUILTIN_DOMAIN_RID = 0x00000020;

        //Local Domain User IDs
        public const int DOMAIN_ALIAS_RID_ADMINS = 0x00000220;
        public const int DOMAIN_ALIAS_RID_USERS = 0x00000221;
        public const int DOMAIN_ALIAS_RID_GUESTS = 0x00000222;
        public const int DOMAIN_ALIAS_RID_POWER_USERS = 0x00000223;
        public const int DOMAIN_ALIAS_RID_ACCOUNT_OPS = 0x00000224;
        public const int DOMAIN_ALIAS_RID_SYSTEM_OPS = 0x00000225;
        public const int DOMAIN_ALIAS_RID_PRINT_OPS = 0x00000226;
        public const int DOMAIN_ALIAS_RID_BACKUP_OPS = 0x00000227;
        public const int DOMAIN_ALIAS_RID_REPLICATOR = 0x00000228;
        public const int DOMAIN_ALIAS_RID_RAS_SERVERS = 0x00000229;
        public const int DOMAIN_ALIAS_RID_PREW2KCOMPACCESS = 0x0000022a;
        public const int DOMAIN_ALIAS_RID_REMOTE_DESKTOP_USERS = 0x0000022b;
        public const int DOMAIN_ALIAS_RID_NETWORK_CONFIGURATION_OPS = 0x0000022c;
        public const int DOMAIN_ALIAS_RID_INCOMING_FOREST_TRUST_BUILDERS = 0x0000022d;

        public const int DOMAIN_ALIAS_RID_MONITORING_USERS = 0x0000022e;
        public const int DOMAIN_ALIAS_RID_LOGGING_USERS = 0x0000022f;
        public const int DOMAIN_ALIAS_RID_AUTHORIZATIONACCESS = 0x00000230;
        public const int DOMAIN_ALIAS_RID_TS_LICENSE_SERVERS = 0x00000231;
        public const int DOMAIN_ALIAS_RID_DCOM_USERS = 0x00000232;
        public const int DOMAIN_ALIAS_RID_IUSERS = 0x00000238;
        public const int DOMAIN_ALIAS_RID_CRYPTO_OPERATORS = 0x00000239;
        public const int DOMAIN_ALIAS_RID_CACHEABLE_PRINCIPALS_GROUP = 0x0000023b;
        public const int DOMAIN_ALIAS_RID_NON_CACHEABLE_PRINCIPALS_GROUP = 0x0000023c;
        #endregion Constants and Enums

        [DllImport("user32", SetLastError = false)]
        public static extern UInt32 SendMessage(IntPtr hWnd, UInt32 msg, UInt32 wParam, UInt32 lParam);

        public struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        public struct SID_IDENTIFIER_AUTHORITY
        {
            /// <summary>
            /// The native layout is exactly six bytes, so value must be a six-byte array before the
            /// struct is passed by ref.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] value;
        }

        public struct TOKEN_ELEVATION
        {
            public uint TokenIsElevated;
        }

        enum TOKEN_ELEVATION_TYPE
        {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull,
            TokenElevationLimited
        }

        public struct TOKEN_GROUPS
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 GroupCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ANYSIZE_ARRAY)]
            public SID_AND_ATTRIBUTES[] Groups;
        }

        /// <summary>
        /// Numbers match the native token information classes; IsAdminUser uses only TokenGroup
        /// (2).
        /// </summary>
        public enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroup = 2,
            TokenPrivileges = 3,
            TokenOwner = 4,
            TokenPrimaryGroup = 5,
            TokenDefaultDacl = 6,
            TokenSource = 7,
            TokenType = 8,
            TokenImpersonationLevel = 9,
            TokenStatistics = 10,
            TokenRestrictedSids = 11,
            TokenSessionId = 12,
            TokenGroupsAndPrivileges = 13,
            TokenSessionReference = 14,
            TokenSandBoxInert = 15,
            TokenAuditPolicy = 16,
            TokenOrigin = 17
        }

        public struct TOKEN_USER
        { public SID_AND_ATTRIBUTES User; }

        // WinApi methods
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, out uint ReturnLength);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool AllocateAndInitializeSid(ref SID_IDENTIFIER_AUTHORITY pIdentifierAuthority, byte nSubAuthorityCount, int dwSubAuthority0, int dwSubAuthority1, int dwSubAuthority2, int dwSubAuthority3, int dwSubAuthority4, int dwSubAuthority5, int dwSubAuthority6, int dwSubAuthority7, out IntPtr pSid);
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern IntPtr FreeSid(IntPtr pSid);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool ConvertSidToStringSid(IntPtr Sid,   string StringSid);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool EqualSid(IntPtr pSid1, IntPtr pSid2);

        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern bool IsValidSid(IntPtr pSid);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
             IntPtr TokenHandle,
             TOKEN_INFORMATION_CLASS TokenInformationClass,
             IntPtr TokenInformation,
             int TokenInformationLength,
             out int ReturnLength);

        public static bool IsAdminUser
        {
            get
            {
                // Changes the principal policy for the whole AppDomain, so later thread principals
                // become WindowsPrincipal objects. The effect lasts after this getter returns.
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    uint dwLength = 0; bool success;
                    // The buffer is null and the length is 0, so this call only reports the needed
                    // size in dwLength; success is not checked.
                    success = GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenGroup, IntPtr.Zero, dwLength, out dwLength);

                    // Unmanaged buffer sized from the first call; it is freed on both the match
                    // path and the fall-through path.
                    IntPtr tg = Marshal.AllocHGlobal((int)dwLength);
                    SID_IDENTIFIER_AUTHORITY authority = new SID_IDENTIFIER_AUTHORITY();
                    authority.value = new byte[6];
                    // Bytes 0 to 4 stay zero, so the authority reads as 0,0,0,0,0,5.
                    authority.value[5] = SECURITY_NT_AUTHORITY; // All administrators are a member of SECURITY_NT_AUTHORITY

                    IntPtr adminSID = IntPtr.Zero;
                    // Two sub-authorities, 32 then 544; the remaining six arguments are ignored
                    // because the count is 2.
                    AllocateAndInitializeSid(ref authority, 2, SECURITY_BUILTIN_DOMAIN_RID, DOMAIN_ALIAS_RID_ADMINS, 0, 0, 0, 0, 0, 0, out adminSID);
                    // The second call fills tg. If the SID is invalid or the call fails, control
                    // skips to cleanup and the getter returns false.
                    if (IsValidSid(adminSID) && GetTokenInformation(identity.Token, TOKEN_INFORMATION_CLASS.TokenGroup, tg, dwLength, out dwLength))
                    {
                        // The first four bytes of the buffer hold GroupCount.
                        uint groupCount = (uint)Marshal.ReadInt32(tg);
                        // OffsetOf includes any padding after the UInt32, so Groups starts at byte
                        // 8 in a 64-bit process and at byte 4 in a 32-bit one.
                        IntPtr pSidAndAttributes = new IntPtr(tg.ToInt64() + (long)Marshal.OffsetOf(typeof(TOKEN_GROUPS), "Groups"));

                        for (uint i = 0; i < groupCount; i++)
                        {
                            // Each SID_AND_ATTRIBUTES is copied out separately; Sid still points
                            // into tg, so tg must stay allocated until the comparison is done.
                            SID_AND_ATTRIBUTES sidAndAttributes = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(pSidAndAttributes, typeof(SID_AND_ATTRIBUTES));
                            if (IsValidSid(sidAndAttributes.Sid) && EqualSid(sidAndAttributes.Sid, adminSID))
                            {
                                // Both the SID and the buffer are released before the early
                                // return, because the cleanup after the loop is skipped.
                                FreeSid(adminSID);
                                Marshal.FreeHGlobal(tg);
                                return true;
                            }

                            // Steps by the managed size of one element: 16 bytes on 64-bit (an
                            // 8-byte pointer, a 4-byte int and 4 bytes of padding) and 8 bytes on
                            // 32-bit.
                            pSidAndAttributes = new IntPtr(pSidAndAttributes.ToInt64() + Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES)));
                        }
                    }
                    Marshal.FreeHGlobal(tg);
                    FreeSid(adminSID);
                }
                return false;
            }
        }

        public static bool IsVistaOrHigher()
        {
            // Vista is version 6.0, so XP (5.1) returns false and Windows 7 (6.1) returns true.
            return Environment.OSVersion.Version.Major >= 6;
        }

        public static bool IsAdmin()
        {
            // On older systems no check is made at all.
            if (!IsVistaOrHigher())
                return true;

            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // Membership comes from WindowsPrincipal rather than from the manual group walk
                // done by IsAdminUser.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static bool IsGuest()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Guest);
            }
        }

        /// <summary>
        /// Launches sPath as a new process; it neither waits for that process nor ends the current
        /// one.
        /// </summary>
        public static void RestartElevated(string sPath)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // Verb is honoured only when UseShellExecute is true; with "runas" the shell starts
            // the program elevated.
            startInfo.UseShellExecute = true;
            startInfo.FileName = sPath;
            startInfo.Verb = "runas";
            try
            {
                // If the user declines the elevation prompt, this throws a Win32Exception, and the
                // catch passes it on to the caller.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
