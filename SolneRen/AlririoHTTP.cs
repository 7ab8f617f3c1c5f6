/*
 * Talks to the update server over HTTP. It builds the server-info URL either from the loaded
 * configuration or from a given model, OS code and language, builds a user-agent string and an
 * access string from truncated SHA-1 hashes, and then fetches XML or posts data. GetXmlData and
 * GetXmlDataByModelSkuLang each build a URL and an access string and pass them through
 * GetUpdateXml to GetPlatformInfo_V2. That method sends a GET with User-Agent, Alririo, SN and RT
 * headers and turns the response into text according to its ALURC header. PostData sends the same
 * headers with a POST body. All calls share one Config instance, which is reloaded before use, and
 * one static response field that must be null when a request starts.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;

namespace SolneRen
{
    /// <summary>
    /// HTTP access to the update server
    /// </summary>
    public static class AlririoHTTP
    {
        #region Private Member

        /// <summary>
        /// http response stream
        /// </summary>
        private static HttpWebResponse HttpWResponse;

        /// <summary>
        /// Shared configuration. Each entry point calls LoadConfig before reading its fields, so
        /// values reflect the latest load and not the state when the class was first used.
        /// </summary>
        private static Config oConfig = new Config();

        /// <summary>
        /// Opened once when the class is first used, and null when the key is missing. Whenever the
        /// key exists and holds a value named by UAT_VALUE, whatever its data, both URL builders
        /// use the plain-HTTP base instead of the HTTPS one.
        /// </summary>
        private static RegistryKey AHKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Alririo\\SolneRen");
        private static String UAT_VALUE = "UAT";

        private const int buffer_size = 100;

        /// <summary>
        /// Get the download server URL
        /// </summary>
        /// <returns>Download server URL</returns>
        public static string GetGDUrl()
        {
            // The configuration is reloaded on every call, so the returned address follows the
            // current stored settings.
            oConfig.LoadConfig(BrandName.ALRIRIO);
            return oConfig.sAlririoDownloadServer;
        }

        /// <summary>
        /// Build Server File Hash
        /// </summary>
        /// <returns>Xml info hash code</returns>
        private static string BuildServerHash()
        {
            // Hex-encodes, with two uppercase digits per byte, the SHA-1 of a constant input. The
            // result is therefore the same 40-character string on every call.
            string szHash = "";
            //basic Rule.
            //Use "" if server not provide hash code.
            foreach (byte by in Common.GetStringSHA1HashCode(""))
            {
                szHash += String.Format("{0:X2}", by);
            }
            return szHash;
        }


        /// <summary>
        /// Client protocol version. It leads the access string, opens and closes the hash input in
        /// BuildStr_Alririo_V2, and follows the product version in the user-agent string.
        /// </summary>
        public const string szClientVersion = "1";

        /// <summary>
        /// Build client access URI
        /// </summary>
        /// <remarks>
        /// URI format
        /// http://{server}/ServerInfo/{culture}/{model_name}/{model_name}_{os_sku}_{culture}.xml
        /// </remarks>
        /// <returns>URI String</returns>
        private static string BuildUrl()
        {
            // The configuration is loaded first because culture, model and OS code all come from
            // it. The model name is trimmed both in the folder part and in the file name.
            oConfig.LoadConfig(BrandName.ALRIRIO);

            string szServerInfoUri = "";
            if (AHKey != null && AHKey.GetValue(UAT_VALUE) != null)
            {
                szServerInfoUri = System.IO.Path.Combine("http://203.0.113.10/ServerInfo", String.Format("{0}/{1}", oConfig.sCulture_T, oConfig.sSystemModel.Trim()));
            }
            else
            {
                szServerInfoUri = System.IO.Path.Combine("https://updates.vendor.example/ServerInfo", String.Format("{0}/{1}", oConfig.sCulture_T, oConfig.sSystemModel.Trim()));
            }
            

            // Example: model "M", OS code "W" and culture "C" give the file name "M_W_C.xml",
            // placed under the culture/model folder path built above.
            return String.Format("{0}/{1}_{2}_{3}.xml",
                            szServerInfoUri,
                            oConfig.sSystemModel.Trim(),
                            oConfig.GetOSCode(),
                            oConfig.sCulture_T
                            );
        }

        /// <summary>
        /// Same layout as BuildUrl, but the caller's parts are used as given, without trimming. The
        /// configuration is still loaded here, and GetXmlDataByModelSkuLang relies on that for the
        /// serial number it reads next.
        /// </summary>
        private static string BuildUrlByMSN(string _modelName, string _osSKU, string _lang)
        {
            oConfig.LoadConfig(BrandName.ALRIRIO);

            string szServerInfoUri = "";
            if (AHKey != null && AHKey.GetValue(UAT_VALUE) != null)
            {
                szServerInfoUri = System.IO.Path.Combine("http://203.0.113.10/ServerInfo", String.Format("{0}/{1}", _lang, _modelName));
            }
            else
            {
                szServerInfoUri = System.IO.Path.Combine("https://updates.vendor.example/ServerInfo", String.Format("{0}/{1}", _lang, _modelName));
            }

            return String.Format("{0}/{1}_{2}_{3}.xml",
                            szServerInfoUri,
                            _modelName,
                            _osSKU,
                            _lang
                            );
        }

        /// <summary>
        /// Build user agent string according to privider algorithem
        /// </summary>
        /// <returns>User Agent String</returns>
        private static string BuildAlririoStr(string _szSN)
        {
            // The access string always pairs the fixed hash from BuildServerHash with the given
            // serial number.
            return BuildStr_Alririo_V2(BuildServerHash(), _szSN);
        }

        /// <summary>
        /// Result is the version, "_", the client version, eight random hex digits and a ten-digit
        /// hex key. For example, "99.99.9999" yields "ALU_99.99.9999_1" followed by 18 hex
        /// characters.
        /// </summary>
        private static string BuildStr_UserAgent_V2(string _szCurrentVersion)
        {
            string szRandomString = string.Empty;
            string szClientKey = string.Empty;
            byte[] byHashToken = null;

            // Product Version
            if (!_szCurrentVersion.StartsWith("ALU"))
            {
                // The prefix is added only when missing. A version that already starts with "ALU"
                // is kept as it is, while "99.99.9999" becomes "ALU_99.99.9999".
                _szCurrentVersion = "ALU_" + _szCurrentVersion;
            }

            // Random String
            Random randomInt = new Random();
            int iMax = Convert.ToInt32(0xFFFF);   //65535
            // Random.Next(0xFFFF) returns 0 to 65534, so each part is exactly four hex digits and
            // the combined random string is eight.
            String str_1 = String.Format("{0:X4}", randomInt.Next(iMax));
            String str_2 = String.Format("{0:X4}", randomInt.Next(iMax));
            szRandomString = str_1 + str_2;

            // Hash
            byHashToken = Common.GetStringSHA1HashCode(_szCurrentVersion + "_" + szClientVersion + szRandomString + "*ALU");
            // Only the first 5 of the 20 SHA-1 bytes are kept, giving a 10-character uppercase hex
            // key. The fixed suffix in the hash input does not appear in the returned string.
            for (int i = 0; i < 5; i++)
            {
                szClientKey += String.Format("{0:X2}", byHashToken[i]);
            }

            return _szCurrentVersion + "_" + szClientVersion + szRandomString + szClientKey;
        }

        /// <summary>
        /// Build client access code according to provider algorithem
        /// </summary>
        /// <returns>Access Code String</returns>
        private static string BuildStr_Alririo_V2(string _szXmlFileHash, string _szSN)
        {
            // Produces client version, file hash, seven random hex digits and a ten-digit key.
            // With the 40-character hash from BuildServerHash that is 1 + 40 + 7 + 10 = 58
            // characters. The serial number enters the hash but not the string; callers send it
            // separately in the SN header.
            string szClientKey = string.Empty;
            string szRandomString = string.Empty;
            byte[] byHashToken = null;

            // Random String
            Random randomInt = new Random();
            int iMax = Convert.ToInt32(0xFFFF); //65535
            String str_1 = String.Format("{0:X4}", randomInt.Next(iMax));
            String str_2 = String.Format("{0:X4}", randomInt.Next(iMax));
            szRandomString = str_1 + str_2;
            // Dropping the first character leaves seven random hex digits, so "01A2FF03" becomes
            // "1A2FF03".
            szRandomString = szRandomString.Substring(1);

            // Hash
            byHashToken = Common.GetStringSHA1HashCode(szClientVersion + _szXmlFileHash + szRandomString + _szSN + szClientVersion);
            for (int i = 0; i < 5; i++)
            {
                szClientKey += String.Format("{0:X2}", byHashToken[i]);
            }

            return szClientVersion + _szXmlFileHash + szRandomString + szClientKey;
        }


        /// <summary>
        /// Access Server HttpWebRequest
        /// </summary>
        /// <param name="_szErrorMsg">Out: Error Message</param>
        /// <returns>XML info document</returns>
        public static string GetXmlData(out string _szErrorMsg)
        {
            // C# evaluates arguments left to right, so BuildUrl reloads the configuration before
            // oConfig.sSerialNo is read for both the access string and the SN header.
            return GetUpdateXml(BuildUrl(), BuildAlririoStr(oConfig.sSerialNo), oConfig.sSerialNo, out _szErrorMsg);
        }

        public static string GetXmlDataByModelSkuLang(string _modelName, string _osSKU, string _lang, out string _errorMsg)
        {
            // BuildUrlByMSN runs first and loads the configuration, so the serial number read for
            // the next two arguments is current.
            return GetUpdateXml(BuildUrlByMSN(_modelName, _osSKU, _lang), BuildAlririoStr(oConfig.sSerialNo), oConfig.sSerialNo, out _errorMsg);
        }

        private static string GetUpdateXml(string _szUrl, string _szAlririo, string _szSN, out string _szErrorMsg)
        {
            // output para used in ALU 2.0
            string outReSeq = "";

            // The user agent always carries the fixed version "99.99.9999" and the request type is
            // "1". The local path is empty, so an ALURC of "1" finds no file and gives an empty
            // result. The reserve-sequence output is discarded.
            string szUA = BuildStr_UserAgent_V2("99.99.9999");
            string szReqType = "1";
            string szLocalFilePath = "";

            return GetPlatformInfo_V2(_szUrl, szUA, _szAlririo, _szSN, szReqType, szLocalFilePath, out _szErrorMsg, out outReSeq);
        }

        /// <summary>
        /// POST machine info to server
        /// </summary>
        /// <returns>0 on success, -1 on network failure</returns>
        public static int PostData(string _szUrl, byte[] _data, out string _szErrMsg)
        {
            // The header set matches GetPlatformInfo_V2 with request type "1". The serial number
            // is read only after this reload.
            oConfig.LoadConfig(BrandName.ALRIRIO);

            string szUA = BuildStr_UserAgent_V2("99.99.9999");
            string szAlririo = BuildAlririoStr(oConfig.sSerialNo);
            string szSN = oConfig.sSerialNo;

            HttpWebRequest uriReq = (HttpWebRequest)HttpWebRequest.Create(new Uri(_szUrl));
            _szErrMsg = string.Empty;
            uriReq.UserAgent = szUA;
            uriReq.Headers.Set("Alririo", szAlririo);
            uriReq.Headers.Set("SN", szSN);
            uriReq.Headers.Set("RT", "1");
            uriReq.KeepAlive = true;
            uriReq.Headers.Set("Pragma", "no-cache");
            uriReq.Timeout = 30000;

            uriReq.Method = "POST";
            // A response still held in the shared field is closed and cleared, and this call fails
            // without sending anything.
            if (HttpWResponse != null)
            {
                HttpWResponse.Close();
                HttpWResponse = null;
                _szErrMsg = "Fail to connect to server.";
                return -1;
            }

            try
            {
                // The whole body is written before GetResponse is called. _data must not be null,
                // because its Length is read.
                using (Stream stream = uriReq.GetRequestStream())
                {
                    stream.Write(_data, 0, _data.Length);
                }
                HttpWResponse = (HttpWebResponse)uriReq.GetResponse();
            }
            catch (System.Net.ProtocolViolationException ProtEx)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                // Each failure returns -1 with the exception message. The WebException case also
                // appends its Status value, for example Timeout.
                _szErrMsg = ProtEx.Message.ToString() + "\r\n";
                return -1;
            }
            catch (System.NotSupportedException NotSupEx)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = NotSupEx.Message.ToString() + "\r\n";
                return -1;
            }
            catch (System.Net.WebException WebEx)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = WebEx.Message.ToString() + "\r\n";
                _szErrMsg += "Status = " + WebEx.Status.ToString();
                return -1;
            }

            // A return value of 0 only means the exchange completed; the outcome is in _szErrMsg.
            // It holds "0" when ALURC is "0" and "506" when the header is absent. It stays empty
            // for any other ALURC value or for a status other than OK.
            if (HttpWResponse.StatusCode == HttpStatusCode.OK)
            {
                if (HttpWResponse.Headers.Get("ALURC") != null)
                {
                    if (HttpWResponse.Headers["ALURC"] == "0")
                    {
                        _szErrMsg = "0";
                    }
                }
                else
                {
                    _szErrMsg = "506";
                }
            }
            // Clearing the shared field lets the next request pass the guard at the start of
            // PostData or GetPlatformInfo_V2.
            if (HttpWResponse != null)
            {
                HttpWResponse.Close();
                HttpWResponse = null;
            }

            return 0;
        }

        /// <summary>
        /// Access Server by Http Web Request Type
        /// </summary>
        /// <param name="_szUrl">Server provide UpdateInfo URL</param>
        /// <param name="_szUserAgent">User Agent String</param>
        /// <param name="_szAlririo">Alririo part of User Agent String</param>
        /// <param name="_szSN">The machine Serial Number</param>
        /// <param name="_szReqType">Requset type</param>
        /// <param name="_szLocalXmlInfoPath">less bandwidth usage</param>
        /// <param name="_szErrMsg">Out: Error Message</param>
        /// <param name="_szReSeq">Out applied in ALU 2.0 Reserve Sequence</param>
        /// <returns>XML Data String</returns>
        private static string GetPlatformInfo_V2(string _szUrl,
                                                  string _szUserAgent,
                                                  string _szAlririo,
                                                  string _szSN,
                                                  string _szReqType,
                                                  string _szLocalXmlInfoPath,
                                                  out string _szErrMsg,
                                                  out string _szReSeq)
        {
            // Create the web request
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(new Uri(_szUrl));
            // The result starts empty, so every early return yields an empty string, with the
            // reason in _szErrMsg.
            string xmlDoc = string.Empty;
            _szErrMsg = string.Empty;
            _szReSeq = string.Empty;

            //////////////////////////////////////////////////////////////////////////
            // Send web request message
            httpWebRequest.UserAgent = _szUserAgent;
            httpWebRequest.Headers.Set("Alririo", _szAlririo);
            httpWebRequest.Headers.Set("SN", _szSN);
            httpWebRequest.Headers.Set("RT", _szReqType);
            httpWebRequest.KeepAlive = true;
            httpWebRequest.Headers.Set("Pragma", "no-cache");    //for day night stastic(IIS reponse cache expire)
            // 30-second timeout. Expiry surfaces as a WebException, which is handled below.
            httpWebRequest.Timeout = 30000;

            // Send request method
            httpWebRequest.Method = "GET";

            //////////////////////////////////////////////////////////////////////////
            // Receive response message and store retrieved information
            // non-exception process
            if (HttpWResponse != null)
            {
                // Connection-level failures here and in the catch blocks below carry a leading
                // "503 ". The ALURC values copied into _szErrMsg further down do not.
                HttpWResponse.Close();
                HttpWResponse = null;
                _szErrMsg = "503 Fail to connect to server.";
                return xmlDoc;
            }

            // exception catch
            try
            {
                // With HttpWebRequest, error statuses such as 404 arrive as a WebException from
                // GetResponse, not as a StatusCode value checked below.
                HttpWResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (System.Net.ProtocolViolationException ProtEx)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = "503 " + ProtEx.Message.ToString() + "\r\n";
                return xmlDoc;
            }
            catch (System.NotSupportedException NotSupEx)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = "503 " + NotSupEx.Message.ToString() + "\r\n";
                return xmlDoc;
            }
            catch (System.Net.WebException WebEx)
            {
                if (HttpWResponse != null)
                {
                    HttpWResponse.Close();
                }
                _szErrMsg = WebEx.Message.ToString() + "\r\n";
                // Example message: "503 " followed by the exception text, a line break, then
                // "Status = ProtocolError".
                _szErrMsg = "503 " + _szErrMsg + "Status = " + WebEx.Status.ToString();
                return xmlDoc;
            }

            // process server response
            if (HttpWResponse.StatusCode == HttpStatusCode.OK)
            {
                if (HttpWResponse.Headers.Get("ALURC") != null)
                {
                    // ALURC "0" or "2" reads the body, "1" reads the local file, and any other
                    // value is copied into _szErrMsg.
                    if (HttpWResponse.Headers["ALURC"] == "0" || HttpWResponse.Headers["ALURC"] == "2")
                    {
                        // ContentLength is -1 when the server sends no length, and -1 is not 0, so
                        // the body is still read. Only an explicit zero length returns an empty
                        // result early.
                        int imcontentLength = (int)HttpWResponse.ContentLength;
                        if (imcontentLength == 0)
                        {
                            HttpWResponse.Close();
                            HttpWResponse = null;
                            return xmlDoc;
                        }

                        // UTF-8 is used for both the decompressed and the plain body.
                        Encoding encode = System.Text.Encoding.UTF8;

                        //Stream to http reponse
                        Stream stream = HttpWResponse.GetResponseStream();

                        //only gzip stream shall be excuted below
                        byte[] totalBytes = ReadStreamToEnd(stream);

                        // The comparison uses lower case with the fixed en-US culture, so "GZIP"
                        // and "gzip" both match on any machine. The request does not enable
                        // automatic decompression, so gzip bytes arrive still compressed.
                        if (HttpWResponse.ContentEncoding.ToLower(Common.stCultureInfo_enUS) == "gzip")
                        {
                            try
                            {
                                // Decompresses from an in-memory copy of the body. Any failure,
                                // including invalid gzip data, is caught below and returns empty
                                // with the message, but without the "503 " prefix.
                                GZipStream gzipStream = new GZipStream(new MemoryStream(totalBytes), CompressionMode.Decompress);

                                //decompress the whole stream
                                byte[] decompBytes = ReadStreamToEnd(gzipStream);

                                gzipStream.Close();

                                //Must cut off BOM @ file head, Signature( '0xEF',  '0xBB',  '0xBF' ).
                                if(decompBytes.Length >= 3 && decompBytes[0] == 0xEF && decompBytes[1] == 0xBB)
                                {
                                    int imDecompDataLen;
                                    imDecompDataLen = decompBytes.Length - 3;
                                    xmlDoc = encode.GetString(decompBytes, 3, imDecompDataLen);
                                }
                                else
                                {
                                    xmlDoc = encode.GetString(decompBytes);
                                }
                            }
                            catch (Exception excpExection)
                            {
                                _szErrMsg = excpExection.Message.ToString() + "\r\n";
                                HttpWResponse.Close();
                                HttpWResponse = null;
                                return xmlDoc;
                            }
                        }
                        else
                        {
                            // An uncompressed body is decoded as UTF-8 without further processing.
                            xmlDoc = encode.GetString(totalBytes);
                        }
                    }
                    else if (HttpWResponse.Headers["ALURC"] == "1")
                    {
                        // Use the local info if ALURC = 1
                        string szPath = _szLocalXmlInfoPath;
                        string szLocalInfoXmlDoc = string.Empty;
                        // With an empty path, which is what GetUpdateXml passes, File.Exists
                        // returns false and the result is empty.
                        if (!File.Exists(szPath))
                        {
                            xmlDoc = string.Empty;
                            HttpWResponse.Close();
                            HttpWResponse = null;
                            return xmlDoc;
                        }

                        FileStream aFile = null;
                        StreamReader sr = null;
                        try
                        {
                            aFile = new FileStream(szPath, FileMode.Open, FileAccess.Read);
                            //StremReader is reserved  for below ouput xml file have BOM
                            sr = new StreamReader(aFile);
                            // StreamReader detects a byte-order mark by default and leaves it out
                            // of the text.
                            szLocalInfoXmlDoc = sr.ReadToEnd();
                        }
                        catch
                        {
                            // Any read failure yields empty text. The finally block then stores
                            // the text as the result and closes the reader before the file stream.
                            szLocalInfoXmlDoc = string.Empty;
                        }
                        finally
                        {
                            xmlDoc = szLocalInfoXmlDoc;
                            if (sr != null)
                            {
                                sr.Close();
                            }
                            if (aFile != null)
                            {
                                aFile.Close();
                            }
                        }
                    }
                    else if (HttpWResponse.Headers.Get("ALURC") != null)
                    {
                        // The header value itself becomes the error text. When it contains "302",
                        // the RSEQ header is also copied into _szReSeq.
                        _szErrMsg = HttpWResponse.Headers["ALURC"].ToString();

                        // if ALURC contains 302
                        if (_szErrMsg.Contains("302"))
                        {
                            _szReSeq = HttpWResponse.Headers["RSEQ"].ToString();
                        }
                    }
                }
            }

            // Every path reaching this point clears the shared response field, so the next call
            // passes the entry guard.
            if (HttpWResponse != null)
            {
                HttpWResponse.Close();
                HttpWResponse = null;
            }
            // Leading and trailing NUL characters are stripped from the text, whether it came from
            // the body or from the local file.
            xmlDoc = xmlDoc.Trim('\u0000');
            return xmlDoc;
        }


        /// <summary>
        /// Read HTTP Response Stream to byte[]
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private static int ReadAllBytesFromStream(Stream stream, byte[] buffer)
        {
            int offset = 0, totalCount = 0;
            while (true)
            {
                int count = Math.Min(buffer_size, buffer.Length - offset);
                if (count <= 0)
                {
                    break;
                }
                int bytesRead = stream.Read(buffer, offset, count);
                if (bytesRead == 0)
                {
                    break;
                }
                offset += bytesRead;
                totalCount += bytesRead;
            }
            return totalCount;
        }

        /// <summary>
        /// Read a stream to its end into a byte[] sized by the data actually received
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private static byte[] ReadStreamToEnd(Stream stream)
        {
            // CopyTo reads until the stream reports its end, and ToArray returns exactly the bytes
            // written. The array length therefore matches the data received, even when
            // ContentLength was -1. The input stream is not closed here.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
        #endregion
    }
}
