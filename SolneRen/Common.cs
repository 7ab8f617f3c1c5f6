/*
 * Static helpers shared by the updater. They cover byte-count and file-time formatting,
 * string-array comparison, reading a driver list file from the all-users application-data folder,
 * network reachability and timing checks, and job file lookup. They also normalise and compare
 * version strings, compute SHA-1 of files and strings, read the installed version from the
 * registry, and split a command line into executable and arguments. The class keeps no state
 * besides one culture object used for culture-independent lower-casing, so the methods can be
 * called in any order. Several of them swallow exceptions and return an empty string, false or a
 * sentinel number, while DisplayDateTime and GetDownloadDrive rethrow.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;

using System.IO;

using System.Net;
using System.Globalization;


using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SolneRen
{
    internal class Common
    {
        /// <summary>
        /// Created with useUserOverride false, so user settings cannot change it. Lower-casing
        /// through it gives the same result on every machine; "PNPUTIL.EXE" becomes "pnputil.exe"
        /// even when the current culture is Turkish.
        /// </summary>
        public static CultureInfo stCultureInfo_enUS = new CultureInfo("en-US", false);

        /// <summary>
        /// 
        /// </summary>
        /// <param name="_lBytes"></param>
        /// <returns></returns>
        public static string ConvertBytes(double _lBytes)
        {
            double dbResult = 0;

            // Thresholds are powers of 1024: 1073741824 is 1024^3 and 1048576 is 1024^2. For
            // example, 1536 gives 1536 / 1024 = 1.5, printed "1.50 KB", while 512 gives "512.00
            // Bytes". The decimal separator follows the current culture, and negative values fall
            // through to the Bytes branch.
            if (_lBytes >= 1073741824.0)
            {
                dbResult = _lBytes / 1024 / 1024 / 1024;
                return dbResult.ToString("#0.00") + " GB";
            }
            else if (_lBytes >= 1048576.0)
            {
                dbResult = _lBytes / 1024 / 1024;
                return dbResult.ToString("#0.00") + " MB";
            }
            else if (_lBytes >= 1024.0)
            {
                dbResult = _lBytes / 1024;
                return dbResult.ToString("#0.00") + " KB";
            }
            else
            {
                return _lBytes.ToString("#0.00") + " Bytes";
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="_lBytes"></param>
        /// <returns></returns>
        public static string ConvertBytes(UInt64 _lBytes)
        {
            double lResult = 0;

            // Same thresholds as the double overload. Casting to double before dividing keeps the
            // fraction, so 1610612736 gives "1.50 GB" and not an integer quotient.
            if (_lBytes >= 1073741824)
            {
                lResult = (double)_lBytes / 1024 / 1024 / 1024;
                return lResult.ToString("#0.00") + " GB";
            }
            else if (_lBytes >= 1048576)
            {
                lResult = (double)_lBytes / 1024 / 1024;
                return lResult.ToString("#0.00") + " MB";
            }
            else if (_lBytes >= 1024)
            {
                lResult = (double)_lBytes / 1024;
                return lResult.ToString("#0.00") + " KB";
            }
            else
            {
                return _lBytes.ToString("#0.00") + " Bytes";
            }
        }

        /// <summary>
        /// Display  raw bytes + converted bytes  
        /// K, M, G ... etc
        /// </summary>
        /// <param name="_lBytes"></param>
        /// <returns></returns>
        public static string DisplayBytes(double _lBytes)
        {
            double dbResult = 0;

            // Appends the raw count with group separators, so 1536 gives "1.50 KB ( 1,536 bytes)".
            // Both separators follow the current culture.
            if (_lBytes >= 1073741824)
            {
                dbResult = _lBytes / 1024 / 1024 / 1024;
                return String.Format("{0} ( {1:N0} bytes)", dbResult.ToString("#0.00") + " GB", _lBytes);
            }
            else if (_lBytes >= 1048576)
            {
                dbResult = _lBytes / 1024 / 1024;
                return String.Format("{0} ( {1:N0} bytes)", dbResult.ToString("#0.00") + " MB", _lBytes);
            }
            else if (_lBytes >= 1024)
            {
                dbResult = _lBytes / 1024;
                return String.Format("{0} ( {1:N0} bytes)", dbResult.ToString("#0.00") + " KB", _lBytes);
            }
            else
            {
                return String.Format("{0} ( {1:N0} bytes)", _lBytes.ToString("#0.00") + " Bytes", _lBytes);
            }
        }

        /// <summary>
        /// Display  raw bytes + converted bytes  
        /// K, M, G ... etc
        /// </summary>
        /// <param name="sBytes"></param>
        /// <returns></returns>
        public static string DisplayBytes(string sBytes)
        {
            double dbResult = 0;
            double dbBytes = 0;

            try
            {
                // Commas are removed before parsing, so "1,536" reads as 1536. A null, empty or
                // non-numeric string throws inside the try and returns an empty string. Unlike the
                // double overload, the raw count is not appended.
                dbBytes = Convert.ToDouble(sBytes.Replace(",", string.Empty));
            }
            catch (Exception)
            {
                return "";
            }

            if (dbBytes >= 1073741824.0)
            {
                dbResult = dbBytes / 1024 / 1024 / 1024;
                return dbResult.ToString("#0.00") + " GB";
            }
            else if (dbBytes >= 1048576.0)
            {
                dbResult = dbBytes / 1024 / 1024;
                return dbResult.ToString("#0.00") + " MB";
            }
            else if (dbBytes >= 1024.0)
            {
                dbResult = dbBytes / 1024;
                return dbResult.ToString("#0.00") + " KB";
            }
            else
            {
                return dbBytes.ToString("#0.00") + " Bytes";
            }
        }

        /// <summary>
        /// Convert UTC time format into String
        /// </summary>
        /// <param name="sUTCTime"></param>
        /// <returns></returns>
        public static string DisplayDateTime(string sUTCTime)
        {
            string szResult = string.Empty;
            try
            {
                // The string must be a Windows file time, counted in 100-nanosecond intervals from
                // the file-time epoch in UTC. The result is converted to local time and printed in
                // the current culture's default format. Parse or range errors are rethrown to the
                // caller.
                DateTime dtDatetime = DateTime.FromFileTimeUtc(Convert.ToInt64(sUTCTime));
                dtDatetime = dtDatetime.ToLocalTime();
                szResult = dtDatetime.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return szResult;
        }

        /// <summary>
        /// 比較兩個string array是否相等
        /// </summary>
        /// <param name="com_src"></param>
        /// <param name="com_tgt"></param>
        /// <returns></returns>
        public static bool SA_Equals(ref String[] com_src, ref String[] com_tgt)
        {
            // Arrays of different lengths are unequal without comparing any element. Both arrays
            // must be non-null, because Length is read at once.
            if (com_src.Length != com_tgt.Length)
            {
                return false;
            }

            for (int i = 0; i < com_src.Length && i < 10; i++)
            {
                if (com_src[i] != com_tgt[i])
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// 比較兩個ArrayList是否相等
        /// 順序要相同
        /// </summary>
        /// <param name="SA_AL"></param>
        /// <param name="saCom_tgt"></param>
        /// <returns></returns>
        public static bool SAAL_Contains_SA(ref ArrayList SA_AL, ref string[] saCom_tgt)
        {
            // Scans in list order and stops at the first element equal to saCom_tgt. Elements must
            // be string arrays: anything else becomes null through the as cast, and SA_Equals then
            // throws on it.
            for (int i = 0; i < SA_AL.Count; i++)
            {
                string[] oStrArray = SA_AL[i] as string[];
                if (Common.SA_Equals(ref oStrArray, ref saCom_tgt))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="SA"></param>
        public static void InitStringArray(ref string[] SA)
        {
            try
            {
                // Every element becomes an empty string. A null array throws inside the try, the
                // error is swallowed, and the call does nothing.
                for (int i = 0; i < SA.Length; i++)
                {
                    SA[i] = string.Empty;
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static bool CheckDownloadDriver()
        {
            // The file sits under a fixed subfolder of the all-users application-data folder.
            // GetDownloadDrive reads the same path.
            string path = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                                               "Alririo\\Alririo Live Updater"), "DownloadDriver.txt");
            if (!File.Exists(path))
            {
                return false;
            }

            FileStream aFile = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(aFile);

            string sLine = string.Empty;
            // The loop body runs at most once. The method returns true when the first line is
            // non-empty, and false when the file is empty or starts with an empty line.
            while (!string.IsNullOrEmpty(sLine = sr.ReadLine()))
            {
                sLine = sr.ReadLine();
                sr.Close();
                aFile.Close();
                return true;
            }
            sr.Close();
            aFile.Close();
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="alDriveList"></param>
        public static void GetDownloadDrive(ref ArrayList alDriveList)
        {
            // The caller's reference is replaced with a new list first. A missing file therefore
            // leaves it empty rather than null, and earlier contents are never kept.
            alDriveList = new ArrayList();
            string path = System.IO.Path.Combine(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                                                               "Alririo\\Alririo Live Updater"), "DownloadDriver.txt");
            if (!File.Exists(path))
            {
                return;
            }

            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader sr = new StreamReader(fileStream);
            string sLine = string.Empty;

            try
            {
                // Each line, empty ones included, is added as a string in file order. A read error
                // is rethrown after the finally block has closed both streams.
                while ((sLine = sr.ReadLine()) != null)
                {
                    alDriveList.Add(sLine);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream = null;
                }
                if (sr != null)
                {
                    sr.Close();
                    sr = null;
                }                
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static bool CheckNetwork()
        {
            try
            {
                // Sends a GET with a 6-second timeout and the current user's credentials. It
                // returns true only when the status description is exactly "OK"; any exception,
                // including a timeout or an error status, gives false.
                string url = "http://www.vendor.example/public/home.jsp";
                WebRequest request = WebRequest.Create(url);
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Timeout = 6000;
                using (WebResponse response = request.GetResponse())
                {
                    if (((HttpWebResponse)response).StatusDescription == "OK")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sIp"></param>
        /// <returns></returns>
        public static bool PingServer(string sIp)
        {
            return true;
        }

        /// <summary>
        /// 搜尋work diretory下是否有job存在
        /// </summary>
        /// <param name="sJobDir"></param>
        /// <returns></returns>
        public static string SearchJob(string sJobDir)
        {
            try
            {
                // In this search pattern only * and ? are wildcards, so the brackets are literal
                // and names such as "ALRIRIO [x].xml" match. Directories with matching names are
                // returned as well.
                string[] files = Directory.GetFileSystemEntries(sJobDir, "ALRIRIO [*].xml");
                // A path is returned only when exactly one entry matches. No match, several
                // matches or a missing directory all give an empty string.
                if (files.Length == 1)
                {
                    return files[0];
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 讀取job內容
        /// </summary>
        /// <param name="sFilePath"></param>
        /// <param name="alDownload"></param>
        public static void GetJobItems(string sFilePath, ref ArrayList alDownload)
        {
        }


        /// <summary>
        /// 檢查檔案是否存在 且檔案大小是否相等
        /// </summary>
        /// <param name="sFilePath"></param>
        /// <param name="sSize"></param>
        /// <returns></returns>
        public static bool CheckFileExist(string sFilePath, string sSize)
        {
            try
            {
                // Commas are stripped from the size, so "1,024" matches a 1024-byte file. A
                // missing file gives false before the size is parsed, because && short-circuits. A
                // null or non-numeric size gives false through the catch.
                if((System.IO.File.Exists(sFilePath)) && ( (new FileInfo(sFilePath)).Length == Convert.ToInt64(sSize.Replace(",",string.Empty)) ))
                {                    
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sStr"></param>
        /// <returns></returns>
        public static string FormatVersion(string sStr)
        {
            // Each dot-separated part goes through int parsing, which drops leading zeros, so
            // "01.002.30" becomes "1.2.30". Any part that is empty, non-numeric or out of int
            // range makes the whole result empty. A null input throws to the caller, since Split
            // runs before the try.
            string[] sAryVersion = sStr.Split('.');
            string[] sResult = new string[sAryVersion.Length];
            try
            {
                for (int i = 0; i < sAryVersion.Length; i++)
                {
                    int iNum = Convert.ToInt32(sAryVersion[i]);
                    sResult[i] = iNum.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.Join(".", sResult);
        }

        /// <summary>
        /// 格式化版本
        /// </summary>
        /// <param name="sStr"></param>
        /// <returns></returns>
        public static string FormatVersion_Driver(string sStr)
        {
            List<string> sAryVersion_List = new List<string>(sStr.Split('.'));

            switch(sAryVersion_List.Count)
            {
                case 1:
                    sAryVersion_List.Add("0");
                    sAryVersion_List.Add("0");
                    sAryVersion_List.Add("0");
                    break;
                
                case 2:
                    sAryVersion_List.Add("0");
                    sAryVersion_List.Add("0");
                    break;
                
                case 3:
                    sAryVersion_List.Add("0");
                    break;
                
                default:
                    break;
            }

            string[] sResult = new string[sAryVersion_List.Count];
            
            try
            {
                for (int i = 0; i < sAryVersion_List.Count; i++)
                {
                    int iNum = Convert.ToInt32(sAryVersion_List[i]);
                    sResult[i] = iNum.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.Join(".", sResult);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="szFilename"></param>
        /// <param name="szHashCode"></param>
        /// <returns></returns>
        public static bool GetFileSHA1HashCode(string szFilename, ref string szHashCode)
        {
            // Opening failures, such as a missing file, throw to the caller. Whenever the method
            // returns, the result is true and szHashCode holds 40 uppercase hex digits.
            FileStream fs = new FileStream(szFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read);

            // SHA1
            // ComputeHash - returns byte array
            byte[] arrbytHashValue = System.Security.Cryptography.HashAlgorithm.Create("SHA1").ComputeHash(fs);

            // szHashCode is only overwritten after hashing has finished, so if hashing throws the
            // caller's value is left unchanged.
            szHashCode = String.Empty;
            foreach (byte b in arrbytHashValue)
            {
                // Build Hash Code string
                // string.Format("{0:X2}", bt) for capital Hex format ex: BF
                // string.format("{0:x2}", bt) for non-capital ex: bf
                szHashCode += string.Format("{0:X2}", b);
            }
            fs.Close();
            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="szInString"></param>
        /// <returns></returns>
        public static byte[] GetStringSHA1HashCode(string szInString)
        {
            // convert string to stream
            byte[] byteArray = new ASCIIEncoding().GetBytes(szInString);

            // ASCII encoding turns every character outside 0 to 127 into '?', so strings that
            // differ only in such characters hash the same. Returns the 20-byte SHA-1 digest,
            // which callers hex-encode or truncate.
            return System.Security.Cryptography.HashAlgorithm.Create("SHA1").ComputeHash(byteArray);
        }

        
        /// <summary>
        /// Get Alririo Live Update version from registry
        /// </summary>
        /// <returns></returns>
        public static string GetVersionString()
        {
            // The version is read from the DisplayVersion value of an uninstall entry. The
            // WOW6432Node path, the 32-bit view on 64-bit Windows, is tried first.
            string szRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{EE171732-BEB4-4576-887D-CB62727F01CA}";
            string szRegPath_wow64 = @"SOFTWARE\WOW6432NODE\Microsoft\Windows\CurrentVersion\Uninstall\{EE171732-BEB4-4576-887D-CB62727F01CA}";
            string szVersion = string.Empty;
            try
            {
                RegistryKey regALU_wow64 = Registry.LocalMachine.OpenSubKey(szRegPath_wow64);
                RegistryKey regALU = Registry.LocalMachine.OpenSubKey(szRegPath);
                // The WOW6432Node key wins when present; otherwise the native key is used. If that
                // key is also missing, the null reference throws and the catch returns empty. A
                // missing or non-string value becomes null and then empty through the final ??.
                if (regALU_wow64 != null)
                {
                    szVersion = regALU_wow64.GetValue("DisplayVersion") as string;
                }
                else
                {
                    szVersion = regALU.GetValue("DisplayVersion") as string;
                }
                
            }
            catch (Exception)
            {
                szVersion = string.Empty;
            }
            return (szVersion ?? string.Empty).Trim();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sFullCmd"></param>
        /// <param name="sCmd"></param>
        /// <returns></returns>
        public static string SplitFileCmd(string sFullCmd, out string sCmd)
        {
            string sExe = string.Empty;
            sCmd = string.Empty;
            int iLastIndex = 0;
            
            string sTemp = string.Empty;
            string sTemp2 = string.Empty;
            // Lower-casing with the fixed culture makes the pnputil match case-insensitive. The
            // last occurrence is used, and the split falls right after its 11 or 7 characters.
            if (sFullCmd.ToLower(stCultureInfo_enUS).Contains("pnputil.exe"))
            {
                iLastIndex = sFullCmd.ToLower(stCultureInfo_enUS).LastIndexOf("pnputil.exe");
                sTemp = sFullCmd.Substring(0, iLastIndex + 11);
                sTemp2 = sFullCmd.Substring(iLastIndex + 11);
            }
            else if (sFullCmd.ToLower(stCultureInfo_enUS).Contains("pnputil"))
            {
                iLastIndex = sFullCmd.ToLower(stCultureInfo_enUS).LastIndexOf("pnputil");
                sTemp = sFullCmd.Substring(0, iLastIndex + 7);
                sTemp2 = sFullCmd.Substring(iLastIndex + 7);
            }
            else
            {
                // Finds the first dot followed by a run without dot, backslash or space that ends
                // at a space or at the end of the string. Dots inside folder names are skipped,
                // because a backslash follows them. With no match, Index is 0, so the whole
                // command goes to sTemp2 and is split at its first space.
                iLastIndex = Regex.Match(sFullCmd, @"\.[^.\\ ]*( |$)").Index;
                sTemp = sFullCmd.Substring(0, iLastIndex);
                sTemp2 = sFullCmd.Substring(iLastIndex);
            }
            

            // For "setup.exe /s", sTemp is "setup" and sTemp2 is ".exe /s", giving sExe
            // "setup.exe" and sCmd "/s". For "C:\x\pnputil.exe -i a.inf", sTemp2 starts with the
            // space, so sExe is the path through pnputil.exe and sCmd is "-i a.inf". If no space
            // follows the split, the whole input is the executable and sCmd stays empty.
            if (sTemp2.Contains(" "))
            {
                iLastIndex = sTemp2.IndexOf(" ");
                sExe = sTemp + sTemp2.Substring(0, iLastIndex);
                sCmd = sTemp2.Substring(iLastIndex + 1);
            }
            else
            {
                sExe = sFullCmd;
            }
            return sExe;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sURL"></param>
        /// <returns></returns>
        public static double WebResponseTime(string sURL)
        {
            TimeSpan oTimeSpan;
            // Timing starts before the request object is created. It stops once a response with
            // status description "OK" arrives, and the elapsed time is returned in seconds.
            DateTime oTime = DateTime.Now;
            double dbReturn = 0;
            try
            {
                WebRequest request = WebRequest.Create(sURL);
                request.Timeout = 10000;
                request.Credentials = CredentialCache.DefaultCredentials;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusDescription == "OK")
                    {
                        oTimeSpan = DateTime.Now.Subtract(oTime);
                        dbReturn = oTimeSpan.TotalSeconds;
                    }
                    else
                    {
                        dbReturn = 9999;
                    }
                }
            }
            catch (Exception)
            {
                // 9999 is returned for a non-OK status or any exception, including the 10-second
                // timeout, so it is larger than any time measured within that timeout.
                dbReturn = 9999;
            }
            return dbReturn;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static bool IsVersionNewer(string v1, string v2)
        {
            long num1 = 0;
            long num2 = 0;

            string[] splitV1 = v1.Split('.');
            string[] splitV2 = v2.Split('.');

            // For fail safe we will always return false.
            if (!(splitV1.Length.Equals(splitV2.Length)))
                return false;

            // We are blindly obtaining the numbers in the version string and comparing them.
            switch (splitV1.Length)
            {
                case 4: num1 = (Convert.ToInt64(splitV1[0]) << 48) + (Convert.ToInt64(splitV1[1]) << 32) + (Convert.ToInt64(splitV1[2]) << 16) + Convert.ToInt64(splitV1[3]);
                        num2 = (Convert.ToInt64(splitV2[0]) << 48) + (Convert.ToInt64(splitV2[1]) << 32) + (Convert.ToInt64(splitV2[2]) << 16) + Convert.ToInt64(splitV2[3]);
                       break;
                
                case 3: num1 = (Convert.ToInt64(splitV1[0]) << 32) + (Convert.ToInt64(splitV1[1]) << 16) + Convert.ToInt64(splitV1[2]);
                        num2 = (Convert.ToInt64(splitV2[0]) << 32) + (Convert.ToInt64(splitV2[1]) << 16) + Convert.ToInt64(splitV2[2]);
                       break;
                
                case 2: num1 = (Convert.ToInt64(splitV1[0]) << 16) + Convert.ToInt64(splitV1[1]);
                        num2 = (Convert.ToInt64(splitV2[0]) << 16) + Convert.ToInt64(splitV2[1]);
                       break;

                case 1: num1 = Convert.ToInt64(splitV1[0]);
                        num2 = Convert.ToInt64(splitV2[0]);
                        break;
            }

            // Returns true only when v1 is strictly greater. Equal versions, unequal part counts
            // and more than four parts, which leave both numbers at 0, all give false.
            return num1 > num2;
        }
    }
}
