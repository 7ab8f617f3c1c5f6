/*
 * Collects the facts the updater matches catalog items against, and the paths it works in.
 * LoadConfig reads model, manufacturer, BIOS, serial, OS and free disk space through WMI, and
 * resolves the install directory from the registry. It creates the working folders and the INI
 * under common application data, picks a language code, fills the fixed server table and builds
 * the driver catalog URL. It then snapshots hardware IDs, uninstall entries, class mappings and
 * the HKCU status pair. LoadConfig must run first, because it sets sDataFile and sINIPath for the
 * later readers. CheckHWID must run before CheckInfVersion, which walks the alCurrentHWID list
 * that CheckHWID leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Resources;
using System.Threading;
using System.Management;
using Microsoft.Win32;
using System.Xml;
using System.Collections;
using System.IO;
using System.Security.AccessControl;

namespace SolneRen
{
    /// <summary>
    /// Holds one machine's configuration and snapshots as public and private fields. Nothing is
    /// computed in the constructor, so every path and list stays empty or at its default until a
    /// LoadConfig overload runs.
    /// </summary>
    class Config
    {
        /// <summary>
        /// Length of the empty array that FindLastInHistory returns when no history record matches,
        /// so callers can index any of the 17 fields without a bounds error.
        /// </summary>
        public const int TotalFields = 17;
        /// <summary>
        /// Opened once, when the type is first used, under HKLM. It is null when the key does not
        /// exist, and GetALUServers checks for null before looking for the UAT value.
        /// </summary>
        private static RegistryKey AHKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Alririo\SolneRen");
        private static string UAT_VALUE = "UAT";

        /// <summary>
        /// LoadConfig takes its brand as a parameter and does not assign this field.
        /// </summary>
        public BrandName brand;

        const string KEY_VERSION = "Mfg";
        /// <summary>
        /// Value names read from device instance keys under LOCALDRIVERS (Class, Driver), from the
        /// HKCU status key (CurrentStatus, PreStatus) and from the HKLM install key
        /// (InstalledPath).
        /// </summary>
        const string KEY_CLASS = "Class";
        const string KEY_CURRENTSTATUS = "CurrentStatus";
        const string KEY_PRESTATUS = "PreStatus";
        const string KEY_DRIVER = "Driver";
        const string KEY_BASEPATH = "InstalledPath";
        /// <summary>
        /// The device enumeration tree is read at two levels: enumerator subkeys such as PCI, then
        /// device ID subkeys beneath them, whose first instance subkey carries the Class and Driver
        /// values.
        /// </summary>
        private const string LOCALDRIVERS = @"SYSTEM\CurrentControlSet\Enum";
        /// <summary>
        /// The Driver value of a device instance has the form "classkey\index", and both parts are
        /// resolved under this key to reach DriverVersion.
        /// </summary>
        private const string SYSTEM_CCS_CONTROL_CLS = @"SYSTEM\CurrentControlSet\Control\Class";
        /// <summary>
        /// Both uninstall roots are scanned, the native one and the 32-bit view on 64-bit Windows.
        /// The second is missing on 32-bit systems, which the readers check for.
        /// </summary>
        public const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string UNINSTALL64 = @"SOFTWARE\WOW6432NODE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The machine-wide Run key; AddALUinRun and DeleteALUinRun manage a value named ALU in it,
        /// and LoadConfig checks that value when the saved status is "3".
        /// </summary>
        private const string REBOOTRUN = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Bare file and folder names. LoadConfig joins each with the common application data base
        /// directory, except ALUDATA_FILE, which is joined with the install directory.
        /// </summary>
        const string JOB_DIR = "JobLog";
        const string HISTORY_FILE = "ALU_History.xml";
        public const string SERVER_FILE = "ServerInfo.xml";
        public const string SERVER_FILE_LOCAL = "ServerInfo_Local.xml";
        const string INI_FILE = "_UpdaterService_CFG.ini";
        const string ALUDATA_FILE = "ALU_Config.xml";
        const string INFO_DIR = "Info";
        const string HIDDEN_FILE = "ALU_Hidden.xml";

        /// <summary>
        /// Returns the LANGID of the user's UI language; _GetSupportedLangID splits it into a
        /// primary-language part and checks the full value for Chinese.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern ushort GetUserDefaultUILanguage();

        /// <summary>
        /// Imported by ordinal rather than by name; only BuildXpOSStr calls it, and only on systems
        /// older than Vista.
        /// </summary>
        [DllImport("shlwapi.dll", EntryPoint = "#437", SetLastError = true)]
        public static extern bool IsOS(uint dwOS);

        /// <summary>
        /// Win32 INI helpers used for the TIMER section of sINIPath. GetPrivateProfileString copies
        /// the given default into the buffer when the key is missing.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern long WritePrivateProfileString(string section, string key,
           string val, string filePath);

        [DllImport("Kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key,
           string def, StringBuilder retVal, int size, string filePath);

        public string szAlririoMsg = string.Empty;
        /// <summary>
        /// Separators offered to callers: the string and char forms of '|', plus a separate char
        /// for XML-stored fields.
        /// </summary>
        public string SSYMBOL_SPLIT = "|";
        public char SSYMBOL_SPLIT_XML = '§';
        public char CSYMBOL_SPLIT = '|';
        public string TEMPDIR = "ExcuteNow";
        /// <summary>
        /// Relative folder name, overwritten per brand by LoadConfig(BrandName). It is appended to
        /// CommonApplicationData, LocalApplicationData and, as a fallback install path, to the
        /// current directory.
        /// </summary>
        private string ACERALU = "Alririo\\Alririo Updater";
        /// <summary>
        /// Subkey path used under HKLM for InstalledPath and LocalVersion, and under HKCU for the
        /// CurrentStatus and PreStatus pair.
        /// </summary>
        private string REG_ALU = @"SOFTWARE\Alririo\Live Updater";
        private string APPDATA_PATH = string.Empty;
        public string STATUS_STR = "ALU_Status_";

        /// <summary>
        /// Path fields derived by LoadConfig; they stay empty until then, so file operations before
        /// LoadConfig work on empty paths.
        /// </summary>
        private string sINIPath = string.Empty;
        public string sJobDir = string.Empty;
        public string sHistoryFile = string.Empty;
        public string sServerInfo = string.Empty;
        public string sCurrentFile = string.Empty;
        public string sDownloadTmpPath = string.Empty;
        public string sStatusDir = string.Empty;
        public string sHiddenFile = string.Empty;

        public string szBaseDir = string.Empty;
        public string szUnzipTmpDir = string.Empty;
        public string sInstalledDir = string.Empty;
        /// <summary>
        /// Install-directory XML read by GetOSCode, GetExcludeClass and GetClassMapping; if it is
        /// missing, each of them quietly falls back to its default.
        /// </summary>
        private string sDataFile = string.Empty;
        public string sLog_Exception = string.Empty;

        /// <summary>
        /// Filled from WMI by LoadConfig; when several instances are returned, the values of the
        /// last one remain.
        /// </summary>
        public string sSystemModel = string.Empty;
        public string sSerialNo = string.Empty;
        private string sOS = string.Empty;
        private string sOSSku = string.Empty;
        public string szManufacturer = string.Empty;
        /// <summary>
        /// Free space of drive C in bytes, kept as the decimal string WMI returns.
        /// </summary>
        public string szDiskFreeSpace = string.Empty;
        /// <summary>
        /// Upper-cased Type attributes from the ExcludeClass node of the data file, matched by
        /// IsExcludeClass.
        /// </summary>
        public ArrayList alExClasses = new ArrayList();

        public string szAlgorithVersion = "1";
        public string szReSEQ = string.Empty;
        /// <summary>
        /// Set by GetALUServers from the fixed server table, and used to build sDriverXML.
        /// </summary>
        public string sAlririoHttpServer = "";
        public string sAlririoHttpServer_ping = "";
        public string sAlririoDownloadServer = "";
        /// <summary>
        /// sAutoUpdate is the check period in days as a string. sOriAutoUpdate keeps the value read
        /// from the INI, and SetAutoUpdate writes only when the two differ.
        /// </summary>
        public string sAutoUpdate = "0";
        public string sOriAutoUpdate = "0";

        /// <summary>
        /// sCulture_F is a culture name such as "de-DE". sCulture_T is the short code placed in the
        /// catalog URL, such as "DE".
        /// </summary>
        public string sCulture_F = string.Empty;
        public string sCulture_T = string.Empty;
        /// <summary>
        /// Full catalog URL built as server/culture/model/model_oscode_culture.xml.
        /// </summary>
        public string sDriverXML = string.Empty;
        public string sCurrentJob = string.Empty;
        private string sWebServerFile = string.Empty;
        public string sALUVersion = string.Empty;
        public string sBIOSVersion = string.Empty;
        public string sCurrentUser = string.Empty;

        /// <summary>
        /// alLocalHWID holds upper-cased "ENUMERATOR\DEVICEID" strings with no duplicates.
        /// alLocalHWCLASS holds the enumerator names in registry case, used for wildcard lookups.
        /// </summary>
        private ArrayList alLocalHWID = new ArrayList();
        public ArrayList alLocalHWCLASS = new ArrayList();
        /// <summary>
        /// slUninstall maps a formatted DisplayVersion to an ArrayList of upper-cased
        /// "NAME|PUBLISHER" strings. slUninstallGuid maps an upper-cased uninstall subkey name to
        /// its formatted DisplayVersion.
        /// </summary>
        public SortedList slUninstall = new SortedList();
        public SortedList slUninstallGuid = new SortedList();
        private ArrayList alHistory = new ArrayList();
        /// <summary>
        /// Written by CheckHWID and read by CheckInfVersion; it holds the local IDs that matched
        /// the last catalog item checked.
        /// </summary>
        private ArrayList alCurrentHWID = new ArrayList();
        /// <summary>
        /// Upper-cased class alias mapped to the upper-cased registry Class value, filled by
        /// GetClassMapping.
        /// </summary>
        private SortedList slClassMapping = new SortedList();
        public ArrayList alHidden = new ArrayList();
        /// <summary>
        /// Server id string mapped to host name, filled by GetALUServers only for ids not already
        /// present.
        /// </summary>
        public SortedList slALUServers = new SortedList();

        /// <summary>
        /// Mirrors the HKCU CurrentStatus and PreStatus values. SetStatus keeps the fields and the
        /// registry in step.
        /// </summary>
        public string _CurrentStatus = "0";
        public string _PreStatus = "0";

        public ArrayList alAddHistory = new ArrayList();

        public bool bSelfUpdate;
        public string[] saSelfUpdate;
        public bool bIsRunExist;
        public int Sum_Success;
        public int Sum_Fail;
        public int Sum_Remain;
        public int Sum_DownloadOnly;
        public int Sum_Hidden;
        public int Sum_S1_Sum;
        public bool bReinstall;
        public string sDriverStr = "Driver";

        private ArrayList alUpdateHWID = new ArrayList();

        public ArrayList g_lst_HiddenItems = new ArrayList();
        /// <summary>
        /// Expected to hold HistoryRec objects; FindLastInHistory casts each element to that type.
        /// </summary>
        public ArrayList g_al_HistoryRecords = new ArrayList();

        public bool bLocalXmlVersion;
        public bool bUseSavedServerInfo;

        public Config()
        {
        }

        /// <summary>
        /// Sets sCulture_F and sCulture_T from the user's UI language. Unrecognised languages fall
        /// back to English. If the native call throws, the exception is swallowed and both fields
        /// keep their previous values, which are empty on a fresh instance.
        /// </summary>
        private void _GetSupportedLangID()
        {
            try
            {
                ushort _lang = GetUserDefaultUILanguage();
                // Keeps only the low byte as the primary language. For example, a LANGID of 0x0407
                // gives 0x07 and selects de-DE/DE, and 0x040C gives 0x0C and selects fr-FR/FR.
                ushort _prilang = (ushort)(_lang & 0x00ff);
                if (_prilang == 0x09)
                {
                    sCulture_F = "en-US"; sCulture_T = "EN";
                }
                if (_prilang == 0x12)
                {
                    sCulture_F = "ko-KR"; sCulture_T = "KO";
                }
                else if (_prilang == 0x02)
                {
                    sCulture_F = "bg-BG"; sCulture_T = "BG";
                }
                else if (_prilang == 0x04)
                {
                    // zh-hans 0x00000004	0x804 zh-tw 0x00000004	0x404
                    if (_lang == 0x0004 ||
                        _lang == 0x0804)
                    {
                        sCulture_F = "zh-CN"; sCulture_T = "ZH-CHS";
                    }
                    else
                    {
                        sCulture_F = "zh-TW"; sCulture_T = "ZH-CHT";
                    }
                }
                else if (_prilang == 0x05)
                {
                    sCulture_F = "cs-CZ"; sCulture_T = "CS";
                }
                else if (_prilang == 0x06)
                {
                    sCulture_F = "da-DK"; sCulture_T = "DA";
                }
                else if (_prilang == 0x07)
                {
                    sCulture_F = "de-DE"; sCulture_T = "DE";
                }
                else if (_prilang == 0x08)
                {
                    sCulture_F = "el-GR"; sCulture_T = "EL"; 
                }
                else if (_prilang == 0x0a)
                {
                    sCulture_F = "es-CO"; sCulture_T = "ES";
                }
                else if (_prilang == 0x0b)
                {
                    sCulture_F = "fi-FI"; sCulture_T = "FI";
                }
                else if (_prilang == 0x0c)
                {
                    sCulture_F = "fr-FR"; sCulture_T = "FR";
                }
                else if (_prilang == 0x0e)
                {
                    sCulture_F = "hu-HU"; sCulture_T = "HU"; 
                }
                else if (_prilang == 0x10)
                {
                    sCulture_F = "it-IT"; sCulture_T = "IT";
                }
                else if (_prilang == 17)
                {
                    sCulture_F = "ja-JP"; sCulture_T = "JA";
                }
                else if (_prilang == 19)
                {
                    sCulture_F = "nl-NL"; sCulture_T = "NL";
                }
                else if (_prilang == 20)
                {
                    sCulture_F = "nb-NO"; sCulture_T = "NO";
                }
                else if (_prilang == 21)
                {
                    sCulture_F = "pl-PL"; sCulture_T = "PL";
                }
                else if (_prilang == 22)
                {
                    sCulture_F = "pt-PT"; sCulture_T = "PT";
                }
                else if (_prilang == 24)
                {
                    sCulture_F = "ro-RO"; sCulture_T = "RO"; 
                }
                else if (_prilang == 25)
                {
                    sCulture_F = "ru-RU"; sCulture_T = "RU"; 
                }
                else if (_prilang == 26)
                {
                    sCulture_F = "hr-HR"; sCulture_T = "HR";
                }
                else if (_prilang == 27)
                {
                    sCulture_F = "sk-SK"; sCulture_T = "SK"; 
                }
                else if (_prilang == 29)
                {
                    sCulture_F = "sv-SE"; sCulture_T = "SV";
                }
                else if (_prilang == 31)
                {
                    sCulture_F = "tr-TR"; sCulture_T = "TR"; 
                }
                else if (_prilang == 36)
                {
                    sCulture_F = "sl-SI"; sCulture_T = "SL"; 
                }
                else if (_prilang == 37)
                {
                    sCulture_F = "et-EE"; sCulture_T = "ET";
                }
                else if (_prilang == 38)
                {
                    sCulture_F = "lv-LV"; sCulture_T = "LV";
                }
                else if (_prilang == 39)
                {
                    sCulture_F = "lt-LT"; sCulture_T = "LT";
                }
                else
                {
                    sCulture_F = "en-US"; sCulture_T = "EN";
                }
            }
            catch (Exception)
            {
            }
        }//_GetSupportedLangID

        ~Config()
        {
        }

        //--------------------------------------------------------------------------------------
        public void LoadConfig(BrandName _brand)
        {
            // The brand picks the folder name used under the application data folders and the
            // install fallback. Any other brand value keeps the defaults from the field
            // initialisers, and REG_ALU ends up the same in every branch.
            if (_brand == BrandName.GATEWAY)
            {
                ACERALU = "Gateway\\Gateway Updater";
                REG_ALU = @"SOFTWARE\Alririo\Live Updater";
            }
            else if (_brand == BrandName.PACKARDBELL)
            {
                ACERALU = "Calmelix Bell\\Calmelix Bell Updater";
                REG_ALU = @"SOFTWARE\Alririo\Live Updater";
            }
            else if (_brand == BrandName.EMACHINES)
            {
                ACERALU = "pelraVo\\pelraVo Updater";
                REG_ALU = @"SOFTWARE\Alririo\Live Updater";
            }

            // Builds a WMI scope path to root\cimv2 on the local machine, addressed by its own
            // machine name.
            string strPath = "\\\\" + Environment.MachineName + "\\root\\cimv2";
            ManagementClass WIN32_ComputerSystem = new ManagementClass(strPath + ":Win32_ComputerSystem");
            ManagementObjectCollection retCollection = WIN32_ComputerSystem.GetInstances();
            // These reads are outside any try block, so a null Model or Manufacturer, or a WMI
            // failure here, throws out of LoadConfig before any paths are set.
            foreach (ManagementObject obj in retCollection)
            {
                sSystemModel = (obj.Properties["Model"].Value.ToString());
                szManufacturer = (obj.Properties["Manufacturer"].Value.ToString());
            }

            ManagementClass mc = new ManagementClass(strPath + ":Win32_BIOS");
            retCollection = mc.GetInstances();
            string sBIOSRawVersion = string.Empty;
            // Any failure while reading BIOS data resets the serial to empty and the raw BIOS
            // version to the fixed "v1.0.0".
            try
            {
                foreach (ManagementObject biosObject in retCollection)
                {
                    sBIOSRawVersion = (biosObject.Properties["SMBIOSBIOSVersion"].Value.ToString());
                    sSerialNo = biosObject.Properties["SerialNumber"].Value.ToString();
                }
            }
            catch
            {
                sSerialNo = string.Empty;
                sBIOSRawVersion = "v1.0.0";
            }
            sSerialNo = sSerialNo.Trim();
            // An empty or whitespace-only serial is replaced with a fixed literal, so later uses
            // of sSerialNo never see an empty string after this overload.
            if (sSerialNo == string.Empty)
            {
                sSerialNo = "AlririoLiveUpdateFakeSNHAHA";
            }
            // Drops the first character. For example, "v1.0.0" becomes "1.0.0". A one-character or
            // empty version is left as it is, so Substring cannot throw here.
            if (sBIOSRawVersion.Length > 1)
            {
                sBIOSRawVersion = sBIOSRawVersion.Substring(1);
            }

            ManagementClass WIN32_OperatingSystem = new ManagementClass(strPath + ":Win32_OperatingSystem");
            retCollection = WIN32_OperatingSystem.GetInstances();
            // A failure clears only the SKU. The caption in sOS is later overwritten by GetOSCode,
            // while sOSSku is kept and compared against the SKU attribute of the data file.
            try
            {
                foreach (ManagementObject obj in retCollection)
                {
                    sOS = ((string)obj.Properties["Caption"].Value).Trim();
                    sOSSku = (obj.Properties["OperatingSystemSKU"].Value).ToString().Trim();
                }
            }
            catch
            {
                sOSSku = "";
            }

            // Queries drive C directly, with no guard, so a missing drive or WMI error propagates
            // out of LoadConfig.
            ManagementObject dsk = new ManagementObject(@"win32_logicaldisk.deviceid=""c:""");
            dsk.Get();
            szDiskFreeSpace = dsk["FreeSpace"].ToString();

            try
            {
                // The null-conditional operator yields null when the HKLM key is absent, which
                // selects the current-directory fallback just like a missing InstalledPath value.
                object objval = Registry.LocalMachine.OpenSubKey(REG_ALU)?.GetValue(KEY_BASEPATH);
                if (objval != null)
                {
                    sInstalledDir = objval.ToString();
                }
                else
                {
                    sInstalledDir = System.IO.Path.Combine(System.Environment.CurrentDirectory, ACERALU);
                }

                // This overload always clears the local-XML flag; only the parameterless overload
                // can set it from the LocalVersion value.
                this.bLocalXmlVersion = false;
                this.sDataFile = System.IO.Path.Combine(sInstalledDir, ALUDATA_FILE);
                // The exception log location is per user, unlike the other working paths, which
                // are shared under common application data.
                this.sLog_Exception = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ACERALU);
            }
            catch (Exception)
            {
            }

            // Every working path below derives from this one base directory, so the brand-specific
            // folder name decides where jobs, history, downloads and the INI live.
            string sBaseDirLocal = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ACERALU);
            szBaseDir = sBaseDirLocal;
            szUnzipTmpDir = System.IO.Path.Combine(sBaseDirLocal, "UnzipTemp");
            sDownloadTmpPath = System.IO.Path.Combine(sBaseDirLocal, "Download");
            sJobDir = System.IO.Path.Combine(sBaseDirLocal, JOB_DIR);
            sHistoryFile = System.IO.Path.Combine(sBaseDirLocal, HISTORY_FILE);
            sServerInfo = System.IO.Path.Combine(sBaseDirLocal, SERVER_FILE_LOCAL);
            sStatusDir = System.IO.Path.Combine(sBaseDirLocal, INFO_DIR);
            sHiddenFile = System.IO.Path.Combine(sBaseDirLocal, HIDDEN_FILE);

            //---------------create ALU config
            sINIPath = System.IO.Path.Combine(sBaseDirLocal, INI_FILE);
            // On first run the status is reset to "0" before the folder is created. SetStatus
            // writes HKCU, so it does not depend on the folder existing.
            if (!System.IO.Directory.Exists(sBaseDirLocal))
            {
                SetStatus("0");
                System.IO.Directory.CreateDirectory(sBaseDirLocal);
            }

            if (!System.IO.Directory.Exists(sDownloadTmpPath))
            {
                System.IO.Directory.CreateDirectory(sDownloadTmpPath);
            }

            // A new INI gets a single comment line in ASCII. On Vista and later, every identity
            // that already has an access rule on the file is also given an extra Read and Write
            // allow rule, which SetAutoUpdate repeats on each call.
            if (!System.IO.File.Exists(sINIPath))
            {
                using (System.IO.StreamWriter w = new StreamWriter(sINIPath, false, System.Text.Encoding.ASCII))
                {
                    w.WriteLine(";ALU Service configuration file");
                    w.Close();
                }
                FileSecurity fsec = System.IO.File.GetAccessControl(sINIPath);
                if (VistaSecurity.IsVistaOrHigher())
                {
                    AuthorizationRuleCollection authColl = fsec.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
                    IEnumerator IEnum = authColl.GetEnumerator();
                    while (IEnum.MoveNext())
                    {
                        FileSystemAccessRule rule = (FileSystemAccessRule)IEnum.Current;
                        fsec.AddAccessRule(new FileSystemAccessRule(rule.IdentityReference.Value.ToString(),
                            FileSystemRights.Read | FileSystemRights.Write, AccessControlType.Allow));
                    }
                    System.IO.File.SetAccessControl(sINIPath, fsec);
                }
            }

            // The order matters: the language code must be set before the URL is built,
            // GetALUServers supplies sAlririoHttpServer, and GetOSCode needs sDataFile and sOSSku,
            // which were set above.
            _GetSupportedLangID();
            // SERVERINFO
            GetALUServers();
            string strUri = string.Format("{0}/{1}/{2}", sAlririoHttpServer, sCulture_T, sSystemModel.Trim());
            sDriverXML = string.Format("{0}/{1}_{2}_{3}.xml", strUri, sSystemModel.Trim(), GetOSCode(), sCulture_T);

            sBIOSVersion = sBIOSRawVersion;
            sCurrentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

            // Runs before GetClassMapping on purpose, because GetExcludeClass also resets
            // slClassMapping to an empty list. Reversing the two calls would discard the mapping.
            GetExcludeClass();

            try
            {
                StringBuilder strber = new StringBuilder(255);
                // A missing key yields the default "Error". sAutoUpdate then becomes "1", while
                // sOriAutoUpdate keeps "Error", so the next SetAutoUpdate sees a difference and
                // writes the period and a launch time.
                GetPrivateProfileString("TIMER", "CheckPeriodInDays", "Error", strber, 255, sINIPath);
                sAutoUpdate = strber.ToString();
                sOriAutoUpdate = strber.ToString(); //reset it.
                if (sAutoUpdate.ToUpper(Common.stCultureInfo_enUS) == "ERROR")
                {
                    sAutoUpdate = "1";
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Run in order inside one try block. If one call throws, for example
                // GetLocalUninstall when the uninstall key is missing, the later calls are skipped
                // and the status fields keep their defaults.
                GetClassMapping();
                GetLocalHWID();
                GetLocalUninstall();
                GetLocalUninstall64();
                GetLocalUninstallGuid();
                GetCurrentStatus();
            }
            catch (Exception)
            {
            }

            try
            {
                // Status "3" combined with an existing ALU Run value sets bIsRunExist and resets
                // the status to "0". If the Run key cannot be opened, the null reference is caught
                // and the status is left as it is.
                if (this._CurrentStatus == "3")
                {
                    RegistryKey RunReg = Registry.LocalMachine.OpenSubKey(REBOOTRUN);
                    if (RunReg.GetValue("ALU") != null)
                    {
                        bIsRunExist = true;
                        SetStatus("0");
                    }
                    else
                    {
                        bIsRunExist = false;
                    }
                    RunReg.Close();
                }
            }
            catch (Exception)
            {
            }
        }//LoadConfig

        /// <summary>
        /// Refreshes szDiskFreeSpace with the same drive C query LoadConfig uses; WMI errors
        /// propagate to the caller.
        /// </summary>
        public void GetFreeDiskSpace()
        {
            ManagementObject dsk = new ManagementObject(@"win32_logicaldisk.deviceid=""c:""");
            dsk.Get();
            szDiskFreeSpace = dsk["FreeSpace"].ToString();
        }

        /// <summary>
        /// Works like the brand overload, with these differences: it uses whatever folder and
        /// registry names the fields hold, it does not read the OS SKU, it can set
        /// bLocalXmlVersion, it creates an empty INI without changing its access rules, and it
        /// defaults the check period to "7".
        /// </summary>
        public void LoadConfig()
        {
            string strPath = "\\\\" + Environment.MachineName + "\\root\\cimv2";
            ManagementClass WIN32_ComputerSystem = new ManagementClass(strPath + ":Win32_ComputerSystem");
            foreach (ManagementObject obj in WIN32_ComputerSystem.GetInstances())
            {
                sSystemModel = (obj.Properties["Model"].Value.ToString());
                szManufacturer = (obj.Properties["Manufacturer"].Value.ToString());
            }

            ManagementClass mc = new ManagementClass(strPath + ":Win32_BIOS");
            ManagementObjectCollection retCollection = mc.GetInstances();
            string sBIOSRawVersion = string.Empty;
            // No try block here, so any WMI or null-value failure propagates to the caller.
            foreach (ManagementObject biosObject in retCollection)
            {
                sSerialNo = (biosObject.Properties["SerialNumber"].Value.ToString());
                sBIOSRawVersion = (biosObject.Properties["SMBIOSBIOSVersion"].Value.ToString());
            }
            sBIOSRawVersion = sBIOSRawVersion.Substring(1);

            ManagementClass WIN32_OperatingSystem = new ManagementClass(strPath + ":Win32_OperatingSystem");
            foreach (ManagementObject obj in WIN32_OperatingSystem.GetInstances())
            {
                sOS = ((string)obj.Properties["Caption"].Value).Trim();
            }

            try
            {
                object objval = Registry.LocalMachine.OpenSubKey(REG_ALU)?.GetValue(KEY_BASEPATH);
                if (objval != null)
                {
                    sInstalledDir = objval.ToString();
                }
                else
                {
                    sInstalledDir = System.IO.Path.Combine(System.Environment.CurrentDirectory, ACERALU);
                }

                // Only a LocalVersion value of exactly "1" sets the flag; any other value or an
                // absent one leaves it unchanged rather than clearing it.
                objval = Registry.LocalMachine.OpenSubKey(REG_ALU)?.GetValue("LocalVersion");
                if (objval != null && objval.ToString() == "1")
                {
                    this.bLocalXmlVersion = true;
                }
                this.sDataFile = System.IO.Path.Combine(sInstalledDir, ALUDATA_FILE);
                this.sLog_Exception = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ACERALU);
            }
            catch (Exception)
            {
            }

            string sBaseDirLocal = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ACERALU);
            szBaseDir = sBaseDirLocal;
            szUnzipTmpDir = System.IO.Path.Combine(sBaseDirLocal, "UnzipTemp");
            sDownloadTmpPath = System.IO.Path.Combine(sBaseDirLocal, "Download");
            sJobDir = System.IO.Path.Combine(sBaseDirLocal, JOB_DIR);
            sHistoryFile = System.IO.Path.Combine(sBaseDirLocal, HISTORY_FILE);
            sServerInfo = System.IO.Path.Combine(sBaseDirLocal, SERVER_FILE_LOCAL);
            sStatusDir = System.IO.Path.Combine(sBaseDirLocal, INFO_DIR);
            sHiddenFile = System.IO.Path.Combine(sBaseDirLocal, HIDDEN_FILE);

            //---------------create ALU config
            sINIPath = System.IO.Path.Combine(sBaseDirLocal, INI_FILE);
            if (!System.IO.Directory.Exists(sBaseDirLocal))
            {
                SetStatus("0");
                System.IO.Directory.CreateDirectory(sBaseDirLocal);
            }

            if (!System.IO.Directory.Exists(sDownloadTmpPath))
            {
                System.IO.Directory.CreateDirectory(sDownloadTmpPath);
            }

            if (!System.IO.File.Exists(sINIPath))
            {
                // Creates a zero-length INI. Reads from it then return their defaults until
                // SetAutoUpdate writes the TIMER section.
                System.IO.File.Create(sINIPath).Close();
            }

            _GetSupportedLangID();

            // SERVERINFO
            GetALUServers();
            string strUri = string.Format("{0}/{1}/{2}", sAlririoHttpServer, sCulture_T, sSystemModel.Trim());
            sDriverXML = string.Format("{0}/{1}_{2}_{3}.xml", strUri
                    , sSystemModel.Trim()
                    , GetOSCode()
                    , sCulture_T
                    );
            sBIOSVersion = sBIOSRawVersion;
            sCurrentUser = System.Security.Principal.WindowsIdentity.GetCurrent().Name;

            GetExcludeClass();

            try
            {
                StringBuilder strber = new StringBuilder(255);
                GetPrivateProfileString("TIMER", "CheckPeriodInDays", "Error", strber, 255, sINIPath);
                sAutoUpdate = strber.ToString();
                sOriAutoUpdate = strber.ToString(); //reset it.
                if (sAutoUpdate.ToUpper(Common.stCultureInfo_enUS) == "ERROR")
                {
                    // A missing CheckPeriodInDays defaults to 7 days here, whereas the brand
                    // overload uses 1.
                    sAutoUpdate = "7";
                }
            }
            catch (Exception)
            {
            }

            try
            {
                GetClassMapping();
                GetLocalHWID();
                GetLocalUninstall();
                GetLocalUninstall64();
                GetLocalUninstallGuid();
                GetCurrentStatus();
            }
            catch (Exception)
            {
            }

            try
            {
                if (this._CurrentStatus == "3")
                {
                    RegistryKey RunReg = Registry.LocalMachine.OpenSubKey(REBOOTRUN);
                    if (RunReg.GetValue("ALU") != null)
                    {
                        bIsRunExist = true;
                        SetStatus("0");
                    }
                    else
                    {
                        bIsRunExist = false;
                    }
                    RunReg.Close();
                }
            }
            catch (Exception)
            {
            }
        }//LoadConfig

        /// <summary>
        /// Rebuilds both hardware lists from the device enumeration tree, skipping the ROOT
        /// enumerator. For example, enumerator "PCI" with device subkey "VEN_ABCD&amp;DEV_0001"
        /// adds "PCI" to alLocalHWCLASS and "PCI\VEN_ABCD&amp;DEV_0001" to alLocalHWID.
        /// </summary>
        private void GetLocalHWID()
        {
            alLocalHWID.Clear();
            alLocalHWCLASS.Clear();
            RegistryKey mKey = Registry.LocalMachine.OpenSubKey(LOCALDRIVERS);
            string sKeyTmp = string.Empty;
            foreach (string strSubkey in mKey.GetSubKeyNames())
            {
                if (strSubkey.ToUpper(Common.stCultureInfo_enUS) != "ROOT")
                {
                    alLocalHWCLASS.Add(strSubkey);
                    foreach (string strItem in mKey.OpenSubKey(strSubkey).GetSubKeyNames())
                    {
                        // Path.Combine joins the two names with a backslash, and upper-casing
                        // makes later Contains checks case-insensitive on this side; duplicates
                        // are skipped.
                        sKeyTmp = Path.Combine(strSubkey, strItem).ToUpper(Common.stCultureInfo_enUS);
                        if (!alLocalHWID.Contains(sKeyTmp))
                        {
                            alLocalHWID.Add(sKeyTmp);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds the first local hardware ID that contains the given ID as a substring, ignoring
        /// case, and writes that full local ID back through the ref parameter. On no match or an
        /// exception it returns false, and the argument keeps its &amp;amp;-decoded form.
        /// </summary>
        public bool IsLocalHwId(ref string _HwId)
        {
            try
            {
                _HwId = _HwId.Replace("&amp;", "&");
                // A leading "*" stands for any enumerator. For example, "*VEN_ABCD" is tried as
                // "PCI\VEN_ABCD" for enumerator PCI and would match "PCI\VEN_ABCD&DEV_0001".
                // Enumerators are tried in alLocalHWCLASS order, so the first enumerator with a
                // hit wins.
                if (_HwId.StartsWith("*"))
                {
                    foreach (string szClass in alLocalHWCLASS)
                    {
                        string sTmp = szClass+ @"\" + _HwId.Substring(1);
                        foreach (string szKey in alLocalHWID)
                        {
                            if (szKey.ToUpper(Common.stCultureInfo_enUS).Contains(sTmp.ToUpper(Common.stCultureInfo_enUS)))
                            {
                                _HwId = szKey;
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    foreach (string szKey in alLocalHWID)
                    {
                        if (szKey.ToUpper(Common.stCultureInfo_enUS).Contains(_HwId.ToUpper(Common.stCultureInfo_enUS)))
                        {
                            _HwId = szKey;
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Replaces alCurrentHWID with every local ID that contains any non-blank catalog ID,
        /// without duplicates, and returns true when at least one was found. The array is not
        /// changed despite being passed by ref. On an exception it returns false, possibly leaving
        /// a partial list.
        /// </summary>
        public bool CheckHWID(ref string[] saHWID)
        {
            try
            {
                alCurrentHWID = new ArrayList();
                string sTemp = string.Empty;
                foreach (string sKey in saHWID)
                {
                    if (sKey.Trim() != string.Empty)
                    {
                        sTemp = sKey.Replace("&amp;", "&");
                        foreach (string local in alLocalHWID)
                        {
                            if (local.ToUpper(Common.stCultureInfo_enUS).Contains(sTemp.ToUpper(Common.stCultureInfo_enUS)))
                            {
                                if (!alCurrentHWID.Contains(local))
                                {
                                    alCurrentHWID.Add(local);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            if (alCurrentHWID.Count > 0)
            {
                return true;
            }
            return false;
        }//CheckHWID
        /// <summary>
        /// Returns true as soon as one exclusion entry matches. An entry containing "*" matches
        /// when the entry text contains the node class, so "*USB" matches node class "USB". Any
        /// other entry must equal "NODE\INF" exactly, so "PCI\DISPLAY" matches node "pci" with INF
        /// class "Display". An empty list gives false.
        /// </summary>
        public bool IsExcludeClass(string _szNodeClass, string _szInfClass)
        {
            bool bRet = false;
            foreach (string szTmp in alExClasses)
            {
                if (szTmp.Contains("*"))
                {
                    if (szTmp.ToUpper(Common.stCultureInfo_enUS).Contains(_szNodeClass.ToUpper(Common.stCultureInfo_enUS)))
                    {
                        bRet = true;
                        break;
                    }
                    else
                    {
                        bRet = false;
                    }
                }
                else
                {
                    if (szTmp.ToUpper(Common.stCultureInfo_enUS) == (_szNodeClass.ToUpper(Common.stCultureInfo_enUS) + @"\" + _szInfClass.ToUpper(Common.stCultureInfo_enUS)))
                    {
                        bRet = true;
                        break;
                    }
                    else
                    {
                        bRet = false;
                    }
                }
            }
            return bRet;
        }
        /// <summary>
        /// Checks whether a device matched by the last CheckHWID already has the catalog version.
        /// For each matched ID it reads the first instance's Class value; a missing Class sets
        /// bForceDownload and skips that device. The class must equal the mapping for sClassType,
        /// and an unmapped type never matches. Registry lookups that return null throw to the
        /// caller.
        /// </summary>
        public bool CheckInfVersion(string sClassType, string sVersion, out bool bForceDownload)
        {
            bForceDownload = false;
            string sClass = string.Empty;
            string[] saDeviceID = null;
            foreach (string sDeviceID in alCurrentHWID)
            {
                RegistryKey mKey = Registry.LocalMachine.OpenSubKey(LOCALDRIVERS).OpenSubKey(sDeviceID);
                sClass = string.Empty;
                saDeviceID = mKey.GetSubKeyNames();
                if (saDeviceID.Length != 0)
                {
                    if (mKey.OpenSubKey(saDeviceID[0]).GetValue(KEY_CLASS) == null)
                    {
                        bForceDownload = true;
                        mKey.Close();
                        continue;
                    }
                    if (slClassMapping.ContainsKey(sClassType.ToUpper(Common.stCultureInfo_enUS)))
                    {
                        sClass = slClassMapping[sClassType.ToUpper(Common.stCultureInfo_enUS)] as string;
                        if (mKey.OpenSubKey(saDeviceID[0]).GetValue(KEY_CLASS).ToString().ToUpper(Common.stCultureInfo_enUS) == sClass)
                        {
                            if (mKey.OpenSubKey(saDeviceID[0]).GetValue(KEY_DRIVER) != null)
                            {
                                // The Driver value looks like "classkey\0002". Only a value that
                                // splits into exactly two parts is resolved, via that class key
                                // and index, to a DriverVersion.
                                string[] sDRIVER = mKey.OpenSubKey(saDeviceID[0]).GetValue(KEY_DRIVER).ToString().Split('\\');
                                if (sDRIVER.Length == 2)
                                {
                                    RegistryKey __System = Registry.LocalMachine.OpenSubKey(Config.SYSTEM_CCS_CONTROL_CLS);
                                    RegistryKey __subTree = __System.OpenSubKey(sDRIVER[0]);
                                    // The installed version is passed through Common.FormatVersion
                                    // before comparison, so sVersion must already be in that
                                    // format for a match.
                                    if (Common.FormatVersion(__subTree.OpenSubKey(sDRIVER[1]).GetValue("DriverVersion").ToString()) == sVersion)
                                    {
                                        __subTree.Close();
                                        mKey.Close();
                                        return true;
                                    }
                                    __subTree.Close();
                                }
                            }
                        }
                    }
                }
                mKey.Close();
            }
            return false;
        }//CheckInfVersion
        /// <summary>
        /// Clears only the device ID list; alLocalHWCLASS and alCurrentHWID keep their contents.
        /// </summary>
        public void CleanHWID()
        {
            alLocalHWID.Clear();
        }

        // hidden
        public void GetHidden_forChk()
        {
            // Rebuilds alHidden from the hidden-items XML, returning an empty list when the file
            // is absent. Each child element becomes its Type, Version, Download and Size joined
            // with trailing bars and upper-cased. For example, "Driver", "1.2", "a.zip", "100"
            // gives "DRIVER|1.2|A.ZIP|100|". A child missing one of these attributes throws to the
            // caller.
            alHidden = new ArrayList();
            if (!File.Exists(sHiddenFile))
            {
                return;
            }
            FileStream fsHistory = new FileStream(sHiddenFile, FileMode.Open, FileAccess.Read);
            StreamReader srHistory = new StreamReader(fsHistory);
            String myHistory = srHistory.ReadToEnd();
            srHistory.Close();

            XmlDocument xmlHistoryDoc = new XmlDocument();
            // A null resolver stops the document from resolving external entities or DTDs while
            // loading.
            xmlHistoryDoc.XmlResolver = null;
            xmlHistoryDoc.LoadXml(myHistory);
            XmlElement root = xmlHistoryDoc.DocumentElement;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                sb = new StringBuilder();
                XmlNode item = root.ChildNodes[i];
                sb.Append(item.Attributes["Type"].Value + "|");
                sb.Append(item.Attributes["Version"].Value + "|");
                sb.Append(item.Attributes["Download"].Value + "|");
                sb.Append(item.Attributes["Size"].Value + "|");
                if (!alHidden.Contains(sb.ToString().ToUpper(Common.stCultureInfo_enUS)))
                {
                    alHidden.Add(sb.ToString().ToUpper(Common.stCultureInfo_enUS));
                }
            }
        }
        public bool CheckHidden_forChk(string sCompareStr)
        {
            return false;
        }

        public void CleanHidden_forChk()
        {
            alHidden.Clear();
        }

        /// <summary>
        /// Maps each upper-cased uninstall subkey name, often a GUID, to its formatted
        /// DisplayVersion across both uninstall roots. Entries without a version, or whose version
        /// contains "/", are skipped. When the same name appears in both roots, the first root
        /// wins. An exception ends the scan silently, keeping what was collected.
        /// </summary>
        private void GetLocalUninstallGuid()
        {
            slUninstallGuid.Clear();
            RegistryKey[] keys = new RegistryKey[2];
            keys[0] = Registry.LocalMachine.OpenSubKey(Config.UNINSTALL);
            keys[1] = Registry.LocalMachine.OpenSubKey(Config.UNINSTALL64);
            RegistryKey mKey = null;
            try
            {
                for (int k = 0; k < 2; k++)
                {
                    if (keys[k] != null)
                    {
                        foreach (string szSubkey in keys[k].GetSubKeyNames())
                        {
                            mKey = keys[k].OpenSubKey(szSubkey);
                            string sDisplayVersion = string.Empty;
                            if (mKey.GetValue("DisplayVersion") != null)
                            {
                                sDisplayVersion = mKey.GetValue("DisplayVersion").ToString().Trim();
                                // A version containing "/" is skipped entirely rather than
                                // formatted, so that subkey is never added.
                                if (sDisplayVersion.Contains("/"))
                                {
                                    continue;
                                }
                                else
                                {
                                    sDisplayVersion = Common.FormatVersion(sDisplayVersion);
                                }
                            }
                            if (sDisplayVersion != string.Empty && !slUninstallGuid.ContainsKey(szSubkey.ToUpper(Common.stCultureInfo_enUS)))
                            {
                                slUninstallGuid.Add(szSubkey.ToUpper(Common.stCultureInfo_enUS), sDisplayVersion);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Clears slUninstall and refills it from the native uninstall root. Only entries with a
        /// DisplayName, a Publisher and a DisplayVersion without "/" are kept. For example, version
        /// "1.0", name "Tool" and publisher "Pub" add "TOOL|PUB" to the list under the formatted
        /// "1.0". A missing root key throws to LoadConfig.
        /// </summary>
        private void GetLocalUninstall()
        {
            RegistryKey mKey = Registry.LocalMachine.OpenSubKey(Config.UNINSTALL);
            RegistryKey sKey = null;
            string sDisplayName = string.Empty;
            string sDisplayVersion = string.Empty;
            string sPublisher = string.Empty;
            ArrayList arrTmp = new ArrayList();
            string sKeyTmp = string.Empty;
            slUninstall.Clear();
            foreach (string local in mKey.GetSubKeyNames())
            {
                sKey = mKey.OpenSubKey(local);
                if (sKey.GetValue("DisplayName") != null)
                {
                    sDisplayName = sKey.GetValue("DisplayName").ToString().Trim().ToUpper(Common.stCultureInfo_enUS);
                    if (sKey.GetValue("DisplayVersion") != null)
                    {
                        sKeyTmp = sKey.GetValue("DisplayVersion").ToString().Trim().ToUpper(Common.stCultureInfo_enUS);
                        if (!sKeyTmp.Contains("/"))
                        {
                            sDisplayVersion = Common.FormatVersion(sKeyTmp);
                            if (sKey.GetValue("Publisher") != null)
                            {
                                sPublisher = sKey.GetValue("Publisher").ToString().Trim().ToUpper(Common.stCultureInfo_enUS);
                                if (sDisplayVersion != string.Empty)
                                {
                                    sKeyTmp = sDisplayName + "|" + sPublisher;
                                    // Several products can share one version, so each version key
                                    // holds a list, and duplicate name and publisher pairs are not
                                    // added twice.
                                    if (!slUninstall.ContainsKey(sDisplayVersion))
                                    {
                                        arrTmp = new ArrayList();
                                        arrTmp.Add(sKeyTmp);
                                        slUninstall.Add(sDisplayVersion, arrTmp);
                                    }
                                    else
                                    {
                                        arrTmp = slUninstall[sDisplayVersion] as ArrayList;
                                        if (!arrTmp.Contains(sKeyTmp))
                                        {
                                            arrTmp.Add(sKeyTmp);
                                            slUninstall[sDisplayVersion] = arrTmp;
                                        }
                                    }
                                    arrTmp = null;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds entries from the 32-bit uninstall view to the same map without clearing it, so it
        /// must run after GetLocalUninstall. If the view is absent, as on 32-bit Windows, the
        /// method returns at once.
        /// </summary>
        private void GetLocalUninstall64()
        {
            RegistryKey mKey = Registry.LocalMachine.OpenSubKey(Config.UNINSTALL64);
            if (mKey == null)
            {
                return;
            }
            RegistryKey sKey = null;
            string sDisplayName = string.Empty;
            string sDisplayVersion = string.Empty;
            string sPublisher = string.Empty;
            ArrayList arrTmp = new ArrayList();
            string sKeyTmp = string.Empty;
            foreach (string local in mKey.GetSubKeyNames())
            {
                sKey = mKey.OpenSubKey(local);
                if (sKey.GetValue("DisplayName") != null)
                {
                    sDisplayName = sKey.GetValue("DisplayName").ToString().Trim().ToUpper(Common.stCultureInfo_enUS);
                    if (sKey.GetValue("DisplayVersion") != null)
                    {
                        sKeyTmp = sKey.GetValue("DisplayVersion").ToString().Trim().ToUpper(Common.stCultureInfo_enUS);
                        if (!sKeyTmp.Contains("/"))
                        {
                            sDisplayVersion = Common.FormatVersion(sKeyTmp);
                            if (sKey.GetValue("Publisher") != null)
                            {
                                sPublisher = sKey.GetValue("Publisher").ToString().Trim().ToUpper(Common.stCultureInfo_enUS);
                                if (sDisplayVersion != string.Empty)
                                {
                                    sKeyTmp = sDisplayName + "|" + sPublisher;
                                    if (!slUninstall.ContainsKey(sDisplayVersion))
                                    {
                                        arrTmp = new ArrayList();
                                        arrTmp.Add(sKeyTmp);
                                        slUninstall.Add(sDisplayVersion, arrTmp);
                                    }
                                    else
                                    {
                                        arrTmp = slUninstall[sDisplayVersion] as ArrayList;
                                        if (!arrTmp.Contains(sKeyTmp))
                                        {
                                            arrTmp.Add(sKeyTmp);
                                            slUninstall[sDisplayVersion] = arrTmp;
                                        }
                                    }
                                    arrTmp = null;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when an uninstall entry has exactly this version string and the same name
        /// and publisher, compared upper-cased. The version must be given in the form
        /// Common.FormatVersion produces, because it is used as the map key unchanged.
        /// </summary>
        public bool CheckUninstallVer(string sDisplayVersion, string sDisplayName, string sPublisher)
        {
            if (slUninstall.ContainsKey(sDisplayVersion))
            {
                ArrayList arrTmp = slUninstall[sDisplayVersion] as ArrayList;
                string sKeyTmp = sDisplayName + "|" + sPublisher;
                if (arrTmp.Contains(sKeyTmp.ToUpper(Common.stCultureInfo_enUS)))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The GUID is trimmed but not upper-cased, while stored keys are upper-case, so callers
        /// must pass it upper-cased. The version must equal the stored formatted string exactly.
        /// </summary>
        public bool CheckUninstallVerGuid(string _szGuid, string _szVersion)
        {
            _szGuid = _szGuid.Trim();
            if (slUninstallGuid.ContainsKey(_szGuid) && ((slUninstallGuid[_szGuid] as string) == _szVersion))
            {
                return true;
            }
            return false;
        }
        public void CleanUninstallVer()
        {
            slUninstall.Clear();
        }

        //------------------History
        public void GetHistory_forChk()
        {
            // Same parsing as GetHidden_forChk, applied to the history XML: an empty list when the
            // file is missing, and "TYPE|VERSION|DOWNLOAD|SIZE|" upper-cased entries without
            // duplicates.
            alHistory = new ArrayList();
            if (!File.Exists(sHistoryFile))
            {
                return;
            }
            FileStream fsHistory = new FileStream(sHistoryFile, FileMode.Open, FileAccess.Read);
            StreamReader srHistory = new StreamReader(fsHistory);
            String myHistory = srHistory.ReadToEnd();
            srHistory.Close();

            XmlDocument xmlHistoryDoc = new XmlDocument();
            xmlHistoryDoc.XmlResolver = null;
            xmlHistoryDoc.LoadXml(myHistory);
            XmlElement root = xmlHistoryDoc.DocumentElement;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < root.ChildNodes.Count; i++)
            {
                sb = new StringBuilder();
                XmlNode item = root.ChildNodes[i];
                sb.Append(item.Attributes["Type"].Value + "|");
                sb.Append(item.Attributes["Version"].Value + "|");
                sb.Append(item.Attributes["Download"].Value + "|");
                sb.Append(item.Attributes["Size"].Value + "|");
                if (!alHistory.Contains(sb.ToString().ToUpper(Common.stCultureInfo_enUS)))
                {
                    alHistory.Add(sb.ToString().ToUpper(Common.stCultureInfo_enUS));
                }
            }
        }//history
        /// <summary>
        /// Scans every history record and keeps the last whose fields 0 and 2 equal those of the
        /// item searched for, with case-sensitive comparison. The returned array is the record's
        /// own array, not a copy. With no match it is a new array of 17 nulls. The item must have
        /// at least three elements.
        /// </summary>
        public string[] FindLastInHistory(ref string[] _saItemToFind)
        {
            string[] saRet = new string[TotalFields];
            for (int i = 0; i < g_al_HistoryRecords.Count; i++)
            {
                string[] saItem = ((HistoryRec)g_al_HistoryRecords[i]).m_saNodeInfo;
                if ((_saItemToFind[0] == saItem[0]) && (_saItemToFind[2] == saItem[2]))
                {
                    saRet = saItem;
                }
            }
            return saRet;
        }
        public bool CheckHistory_forChk(string sCompareStr)
        {
            return false;
        }
        public void CleanHistory_forChk()
        {
            alHistory.Clear();
        }

        /// <summary>
        /// Grants every identity that already has a rule on the INI Read and Write access on Vista
        /// and later. Then, only when the period differs from the value read at load, it writes
        /// CheckPeriodInDays and a next launch time. Any failure is swallowed.
        /// </summary>
        public void SetAutoUpdate()
        {
            try
            {
                FileSecurity fsec = System.IO.File.GetAccessControl(sINIPath);
                if (VistaSecurity.IsVistaOrHigher())
                {
                    AuthorizationRuleCollection authColl = fsec.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));
                    IEnumerator IEnum = authColl.GetEnumerator();
                    while (IEnum.MoveNext())
                    {
                        FileSystemAccessRule rule = (FileSystemAccessRule)IEnum.Current;
                        fsec.AddAccessRule(new FileSystemAccessRule(rule.IdentityReference.Value.ToString(),
                            FileSystemRights.Read | FileSystemRights.Write, AccessControlType.Allow));
                    }
                    System.IO.File.SetAccessControl(sINIPath, fsec);
                }
                // sOriAutoUpdate is not updated after writing, so a later call with the same
                // period writes again and pushes NextTimeToLaunch forward from the current time.
                if (this.sOriAutoUpdate != this.sAutoUpdate) 
                {
                    WritePrivateProfileString("TIMER", "CheckPeriodInDays", sAutoUpdate, sINIPath);
                    DateTime dtNext = System.DateTime.UtcNow;
                    // Only "1", "7" and "30" add days. Any other period leaves the next launch at
                    // the current UTC time.
                    if (sAutoUpdate == "1")
                    {
                        dtNext = dtNext.AddDays(1);
                    }
                    else if (sAutoUpdate == "7")
                    {
                        dtNext = dtNext.AddDays(7);
                    }
                    else if (sAutoUpdate == "30")
                    {
                        dtNext = dtNext.AddDays(30);
                    }
                    // Twelve digits in UTC: a four-digit year, then two digits each for month,
                    // day, hour and minute.
                    string sNext = string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}",
                                                    dtNext.Year, dtNext.Month, dtNext.Day, dtNext.Hour, dtNext.Minute);
                    WritePrivateProfileString("TIMER", "NextTimeToLaunch", sNext, sINIPath);
                }
            }
            catch (Exception)
            {
            }
        }
        //--------------------------------------- util
        private bool CheckNextTimeToLaunch()
        {
            try
            {
                StringBuilder strber = new StringBuilder(255);
                GetPrivateProfileString("TIMER", "NextTimeToLaunch", "Error", strber, 255, sINIPath);
                if (strber.ToString().ToUpper(Common.stCultureInfo_enUS) == "ERROR")
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tests the IsOS values in a fixed order and returns the label of the first that holds, or
        /// an empty string when none does. GetOSCode uses the label as the OS key for systems older
        /// than Vista.
        /// </summary>
        public string BuildXpOSStr()
        {
            if (IsOS(19))
            {
                return "Microsoft Windows XP Home Edition";
            }
            else if (IsOS(20))
            {
                return "Microsoft Windows XP Professional";
            }
            else if (IsOS(35))
            {
                return "Microsoft Windows XP MCE";
            }
            else if (IsOS(33))
            {
                return "Microsoft Windows XP Tablet PC Edition";
            }
            return "";
        }

        /// <summary>
        /// Looks up the catalog OS code in the data file. It defaults to "XXX" when the file, the
        /// node or an attribute is missing, since indexing a missing attribute returns null and the
        /// exception is caught. It also overwrites sOS with the key it matched on.
        /// </summary>
        public string GetOSCode()
        {
            string sRet = "XXX";
            try
            {
                string OSType = string.Empty;
                // Pointer size reflects the bitness of this process, so a 32-bit process on 64-bit
                // Windows uses "32".
                if (IntPtr.Size == 8)
                {
                    OSType = "64";
                }
                else
                {
                    OSType = "32";
                }
                FileStream fs1 = new FileStream(sDataFile, FileMode.Open, FileAccess.Read);
                StreamReader sr1 = new StreamReader(fs1);
                string szEntConfig = sr1.ReadToEnd();
                sr1.Close();
                fs1.Close();
                XmlDocument xmlDoc1 = new XmlDocument();
                xmlDoc1.XmlResolver = null;
                xmlDoc1.LoadXml(szEntConfig);
                if (VistaSecurity.IsVistaOrHigher())
                {
                    XmlNode mappings = xmlDoc1.DocumentElement.SelectSingleNode("OSMapping_VistaHigher");
                    // The key is "Major.Minor" from Environment.OSVersion, for example "10.0". A
                    // mapping entry must match it together with the process bitness and the WMI
                    // SKU string, and the first entry that matches all three wins.
                    this.sOS = System.Environment.OSVersion.Version.Major.ToString() + "." + System.Environment.OSVersion.Version.Minor.ToString();
                   
                    foreach (XmlNode xnItem in mappings.ChildNodes)
                    {
                        if (xnItem.Attributes["MajorMinor"].Value != null &&
                            xnItem.Attributes["MajorMinor"].Value == this.sOS)
                        {
                            if (xnItem.Attributes["Type"].Value != null &&
                                xnItem.Attributes["Type"].Value == OSType)
                            {
                                if (xnItem.Attributes["SKU"].Value != null &&
                                    xnItem.Attributes["SKU"].Value == this.sOSSku)
                                {
                                    sRet = xnItem.InnerText;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Before Vista, the match uses the edition label from BuildXpOSStr and the
                    // bitness only. An empty label matches only an entry whose OS attribute is
                    // also empty.
                    XmlNode mappings = xmlDoc1.DocumentElement.SelectSingleNode("OSMapping");
                    this.sOS = BuildXpOSStr();
                    foreach (XmlNode xnItem in mappings.ChildNodes)
                    {
                        if (xnItem.Attributes["Type"].Value != null &&
                            xnItem.Attributes["Type"].Value == OSType &&
                            xnItem.Attributes["OS"].Value != null &&
                            xnItem.Attributes["OS"].Value == this.sOS)
                        {
                            sRet = xnItem.InnerText;
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return sRet;
        }
        /// <summary>
        /// Refills alExClasses from the ExcludeClass node of the data file with trimmed,
        /// upper-cased Type attributes. A missing file or node leaves the list empty. The method
        /// also replaces slClassMapping with an empty list, so it must run before GetClassMapping.
        /// </summary>
        private void GetExcludeClass()
        {
            alExClasses.Clear();
            try
            {
                FileStream fs = new FileStream(sDataFile, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs);
                String szEntConfig = sr.ReadToEnd();
                sr.Close();
                fs.Close();
                slClassMapping = new SortedList();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(szEntConfig);
                foreach (XmlNode xmlNode in xmlDoc.DocumentElement.SelectSingleNode("ExcludeClass").ChildNodes)
                {
                    szEntConfig = string.Empty;
                    if (xmlNode.Attributes["Type"].Value != null)
                    {
                        szEntConfig = xmlNode.Attributes["Type"].Value.Trim().ToUpper(Common.stCultureInfo_enUS);
                        alExClasses.Add(szEntConfig);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Builds slClassMapping from the ClassMapping node: the upper-cased Name maps to the
        /// upper-cased inner text. Entries with blank text are skipped, and for duplicate names the
        /// first one wins. A child without a Name attribute throws, which is caught and keeps only
        /// the entries read before it.
        /// </summary>
        private void GetClassMapping()
        {
            try
            {
                FileStream fs = new FileStream(sDataFile, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs);
                String szEntConfig = sr.ReadToEnd();
                sr.Close();
                fs.Close();
                slClassMapping = new SortedList();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(szEntConfig);
                foreach (XmlNode xmlNode in xmlDoc.DocumentElement.SelectSingleNode("ClassMapping").ChildNodes)
                {
                    szEntConfig = string.Empty;
                    if (xmlNode.Attributes["Name"].Value != null)
                    {
                        szEntConfig = xmlNode.Attributes["Name"].Value.Trim().ToUpper(Common.stCultureInfo_enUS);
                        if (xmlNode.InnerText.Trim() == string.Empty)
                        {
                            continue;
                        }
                        if (!slClassMapping.ContainsKey(szEntConfig))
                        {
                            slClassMapping.Add(szEntConfig, xmlNode.InnerText.Trim().ToUpper(Common.stCultureInfo_enUS));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Fills slALUServers from a fixed table of ids and hosts. When the HKLM key has a UAT
        /// value, every host is replaced before anything is added.
        /// </summary>
        private void GetALUServers()
        {
            try
            {
                string[] saServer00 = new string[] { "0", "re.gtm.vendor.example" };
                string[] saServer01 = new string[] { "1", "wstw.gtm.vendor.example" };
                string[] saServer02 = new string[] { "2", "wsemea.gtm.vendor.example" };
                string[] saServer03 = new string[] { "3", "wspa.gtm.vendor.example" };
                string[] saServer04 = new string[] { "4", "wscn.gtm.vendor.example" };
                string[] saServer99 = new string[] { "99", "global-download.vendor.example" };
                // Adding For UAT Server ,so far only apply for Global use.
                if (Config.AHKey != null && (Config.AHKey.GetValue(Config.UAT_VALUE) != null))
                {
                    saServer00.SetValue("203.0.113.72", 1);
                    saServer01.SetValue("203.0.113.73", 1);
                    saServer02.SetValue("203.0.113.73", 1);
                    saServer03.SetValue("203.0.113.73", 1);
                    saServer04.SetValue("203.0.113.73", 1);
                    saServer99.SetValue("203.0.113.74", 1);
                }
                // URLs are set only when an id is newly added. A second call on the same instance
                // therefore leaves sAlririoHttpServer and sAlririoDownloadServer as the first call
                // set them, even if the UAT value has changed since.
                if (!slALUServers.ContainsKey(saServer00[0]))
                {
                    slALUServers.Add(saServer00[0], saServer00[1]);
                    // The catalog base is the lower-cased host with an http scheme and a
                    // /ServerInfo path. The ping target is the bare lower-cased host.
                    sAlririoHttpServer = "http://" + saServer00[1].Trim().ToLower(Common.stCultureInfo_enUS) + "/ServerInfo";
                    sAlririoHttpServer_ping = saServer00[1].Trim().ToLower(Common.stCultureInfo_enUS);
                }
                if (!slALUServers.ContainsKey(saServer01[0]))
                {
                    slALUServers.Add(saServer01[0], saServer01[1]);
                }
                if (!slALUServers.ContainsKey(saServer02[0]))
                {
                    slALUServers.Add(saServer02[0], saServer02[1]);
                }
                if (!slALUServers.ContainsKey(saServer03[0]))
                {
                    slALUServers.Add(saServer03[0], saServer03[1]);
                }
                if (!slALUServers.ContainsKey(saServer04[0]))
                {
                    slALUServers.Add(saServer04[0], saServer04[1]);
                }
                if (!slALUServers.ContainsKey(saServer99[0]))
                {
                    slALUServers.Add(saServer99[0], saServer99[1]);
                    // The download base uses https and a /GDFiles path on the id 99 host.
                    sAlririoDownloadServer = "https://" + saServer99[1].ToLower(Common.stCultureInfo_enUS) + "/GDFiles";
                }
            }
            catch (Exception)
            {
            }
        }
        private void GetServerMapping()
        {
            try
            {
                FileStream fs = new FileStream(sDataFile, FileMode.Open, FileAccess.Read);
                StreamReader sr = new StreamReader(fs);
                String szEntConfig = sr.ReadToEnd();
                sr.Close();
                fs.Close();
                slClassMapping = new SortedList();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(szEntConfig);
                foreach (XmlNode xmlNode in xmlDoc.DocumentElement.SelectSingleNode("Servers").ChildNodes)
                {
                    szEntConfig = string.Empty;
                    if (xmlNode.Attributes["Xml"].Value != null)
                    {
                        sAlririoHttpServer = xmlNode.Attributes["Xml"].Value.Trim();
                    }
                    if (xmlNode.Attributes["Download"].Value != null)
                    {
                        sAlririoDownloadServer = xmlNode.Attributes["Download"].Value.Trim();
                    }
                    if (xmlNode.Attributes["Ping"].Value != null)
                    {
                        sAlririoHttpServer_ping = xmlNode.Attributes["Ping"].Value.Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Loads the status pair from HKCU. If the key exists without CurrentStatus, it writes
        /// PreStatus "0" and resets both fields. If the key is absent, the fields keep their
        /// current values, "0" on a fresh instance.
        /// </summary>
        private void GetCurrentStatus()
        {
            if (Registry.CurrentUser.OpenSubKey(REG_ALU) != null)
            {
                if (Registry.CurrentUser.OpenSubKey(REG_ALU).GetValue(KEY_CURRENTSTATUS) != null)
                {
                    _CurrentStatus = Registry.CurrentUser.OpenSubKey(REG_ALU).GetValue(KEY_CURRENTSTATUS).ToString();
                    if (Registry.CurrentUser.OpenSubKey(REG_ALU).GetValue(KEY_PRESTATUS) != null)
                    {
                        _PreStatus = Registry.CurrentUser.OpenSubKey(REG_ALU).GetValue(KEY_PRESTATUS).ToString();
                    }
                    else
                    {
                        _PreStatus = "0";
                    }
                }
                else
                {
                    Registry.CurrentUser.CreateSubKey(REG_ALU).SetValue(KEY_PRESTATUS, "0");
                    _CurrentStatus = "0";
                    _PreStatus = "0";
                }
            }
            // Statuses "4" and "1" are reset through SetStatus, so the old value moves to
            // PreStatus. For example, a stored current status of "4" with previous "2" ends as
            // current "0" and previous "4".
            if ((_CurrentStatus == "4") || (_CurrentStatus == "1"))
            {
                SetStatus("0");
                _CurrentStatus = "0";
            }
        }
        /// <summary>
        /// Shifts the current status into PreStatus and stores the new one, first in HKCU and then
        /// in the fields. CreateSubKey creates the key when it is missing.
        /// </summary>
        public void SetStatus(string sStatus)
        {
            Registry.CurrentUser.CreateSubKey(REG_ALU).SetValue(KEY_PRESTATUS, _CurrentStatus);
            Registry.CurrentUser.CreateSubKey(REG_ALU).SetValue(KEY_CURRENTSTATUS, sStatus);
            this._PreStatus = this._CurrentStatus;
            this._CurrentStatus = sStatus;
        }
        /// <summary>
        /// Sets both values explicitly instead of shifting the current status into PreStatus.
        /// </summary>
        public void SetStatus(string sStatus, string sPreStatus)
        {
            Registry.CurrentUser.CreateSubKey(REG_ALU).SetValue(KEY_PRESTATUS, sPreStatus);
            Registry.CurrentUser.CreateSubKey(REG_ALU).SetValue(KEY_CURRENTSTATUS, sStatus);
            this._PreStatus = sPreStatus;
            this._CurrentStatus = sStatus;
        }
        public void AddALUinRun()
        {
            try
            {
                // The Run entry is the quoted path of ALU.exe in the install directory followed by
                // "-r". Failures, such as lacking write access to HKLM, are swallowed.
                Registry.LocalMachine.CreateSubKey(REBOOTRUN).SetValue("ALU", "\"" + System.IO.Path.Combine(sInstalledDir, "ALU.exe") + "\" -r");
            }
            catch (Exception)
            {
            }
        }
        public void DeleteALUinRun()
        {
            try
            {
                // CreateSubKey opens the Run key writable, and the value is deleted only when it
                // exists, so DeleteValue cannot fail on a missing value.
                if (Registry.LocalMachine.CreateSubKey(REBOOTRUN).GetValue("ALU")!=null)
                    Registry.LocalMachine.CreateSubKey(REBOOTRUN).DeleteValue("ALU");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns the full path of a downloaded file in the download folder when its length
        /// matches the expected size, and an empty string otherwise. Commas are stripped first, so
        /// "1,048,576" is read as 1048576. A size that is not a number throws FormatException,
        /// which is caught and returns an empty string.
        /// </summary>
        public string CheckFileExist(string sFile, string sSize)
        {
            try
            {
                string sFileName = Path.Combine(sDownloadTmpPath, sFile);
                if (File.Exists(sFileName))
                {
                    if (new FileInfo(sFileName).Length == Convert.ToInt64(sSize.Replace(",", string.Empty)))
                    {
                        return sFileName;
                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            return string.Empty;
        }
    }//Config
}
