using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace FeverScreen
{
    /// <summary>
    /// Holds the device address, the shared credentials and the last result of every call; nothing
    /// is synchronized, so overlapping calls write the same properties.
    /// </summary>
    internal class RequestHandler
    {
        /// <summary>
        /// Null until CheckConnection runs; every other request URL is built from it, so calling
        /// them earlier produces a URL with an empty host.
        /// </summary>
        private string deviceIPAddress;
        /// <summary>
        /// Static, so every instance sends the same Basic credentials, encoded fresh as
        /// "username:password" in UTF-8 for each request.
        /// </summary>
        private static string username = "admin";
        private static string password = "<device-password>";

        /// <summary>
        /// Returns whatever CheckConnection last stored, even if that connection attempt failed.
        /// </summary>
        public string GetIPAddress()
        {
            return deviceIPAddress;
        }

        /// <summary>
        /// Set only by GetFaceSettings on an HTTP 200, holding the flattened settings text; it
        /// keeps its previous value when that call fails.
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// One status flag per operation; each is written only by its own method, false on every
        /// failure path, and keeps its last value until that method runs again.
        /// </summary>
        public bool isFaceSettingOK { get; set; }
        public bool isConnected { get; set; }
        public bool isUpdated { get; set; }
        public bool isCalibrated { get; set; }
        public bool isReboot { get; set; }
        public bool isSetLocalTime { get; set; }
        public bool isSetServer { get; set; }
        public bool isNetworkSettingOK { get; set; }
        public bool isNetworkUpdated { get; set; }
        public bool isLightSettingOk { get; set; }
        public bool isLightCfgUpdated { get; set; }

        /// <summary>
        /// Filled only by GetNetworkSettings after all five markers are found in the page; a failed
        /// call leaves the previous values in place.
        /// </summary>
        public string OutIPAddr { get; set; }
        public string OutMaskAddr { get; set; }
        public string OutGateway { get; set; }
        public string OutDNSPrimary { get; set; }
        public string OutDNSSecondary { get; set; }
        /// <summary>
        /// Light settings as integers; GetLightSetting fills them from the page (−1 when a value
        /// will not parse), and SetLightCfg overwrites all eight after a confirmed save.
        /// </summary>
        public int LightMode { get; set; }
        public int LightStartHour { get; set; }
        public int LightStartMin { get; set; }
        public int LightEndHour { get; set; }
        public int LightEndMin { get; set; }
        public int LightBrightAuto { get; set; }
        public int LightBrightManual { get; set; }
        public int LightSwitch { get; set; }

        /// <summary>
        /// Returns the trimmed text after the first occurrence of strStart, or an empty string when
        /// either marker is missing. The length is end − start − strEnd.Length, so it equals the
        /// text between the markers only when both markers have the same length, as the two passed
        /// by GetFaceSettings do.
        /// </summary>
        private string ExtractText(string str, string strStart, string strEnd)
        {
            var start = str.IndexOf(strStart);
            var end = str.IndexOf(strEnd);
            if (start < 0 || end < 0)
                return "";
            // If strEnd occurs before strStart the length goes negative and Substring throws
            // ArgumentOutOfRangeException; the caller's catch blocks do not list that type, so it
            // leaves the awaited task.
            var subString = str.Substring(start + strStart.Length, end - start - strEnd.Length);
            return subString.Trim();
        }

        /// <summary>
        /// Removes every occurrence of repStr and then trims, so leading or trailing whitespace and
        /// newlines disappear after each pass of the chain in GetFaceSettings.
        /// </summary>
        private string ReplacebyEmptyText(string str, string repStr)
        {
            var ret = str.Replace(repStr, "");
            return ret.Trim();
        }

        /// <summary>
        /// Fetches the face-settings page and reduces the block between the ASP_GET markers to
        /// plain text in Content. It has no timeout of its own, so the HttpClient default applies
        /// rather than the three seconds used by most other methods.
        /// </summary>
        public async Task GetFaceSettings()
        {
            var url = $"http://{deviceIPAddress}/browse/settings/faceSet.asp";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                // A new client is created per call, with the Authorization header set as a default
                // so the single request carries it.
                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue }
                };

                // The page is requested with POST and no body; the body is read before the status
                // check, so an error page is also downloaded.
                var response = await client.PostAsync(url, null);
                var readData = await response.Content.ReadAsStringAsync();
                // Only the status code decides success here; the body is not checked for a state
                // marker.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Cuts the page down to the section between the two marker comments; if either
                    // marker is absent the rest of the chain runs on an empty string and Content
                    // becomes empty while the flag is still set true.
                    readData = ExtractText(readData, @"<!---------\/---------ASP_GET---------\/--------->"
                                                    , @"<!---------/\---------ASP_GET---------/\--------->");
                    // The removals run in a fixed order that matters: markup pieces are stripped
                    // first, quotes next, and spaces only after "<input id=" is gone, since that
                    // token contains a space and would no longer match afterwards.
                    readData = ReplacebyEmptyText(readData, "</div>");
                    readData = ReplacebyEmptyText(readData, "\"");
                    readData = ReplacebyEmptyText(readData, "<div");
                    readData = ReplacebyEmptyText(readData, "style=display");
                    readData = ReplacebyEmptyText(readData, ":none;");
                    readData = ReplacebyEmptyText(readData, ">");
                    readData = ReplacebyEmptyText(readData, "<input id=");
                    readData = ReplacebyEmptyText(readData, "/>");
                    readData = ReplacebyEmptyText(readData, "'");
                    // Removing every space joins the remaining words together, which is what lets
                    // the "textvalue" token below form at all.
                    readData = ReplacebyEmptyText(readData, " ");
                    readData = ReplacebyEmptyText(readData, "/");
                    // "textvalue" can appear only once quotes and spaces are stripped, so this
                    // step must stay after them; removing it can leave "==", which the next line
                    // collapses.
                    readData = ReplacebyEmptyText(readData, "textvalue");
                    // Plain Replace here, not ReplacebyEmptyText, so this step does not trim.
                    readData = readData.Replace("==", "=");
                    readData = ReplacebyEmptyText(readData, "\t");
                    // Content receives the text only on a 200 response; the else branch leaves the
                    // old Content untouched.
                    Content = readData;
                    isFaceSettingOK = true;
                }
                else
                {
                    Console.WriteLine($"Cannot retrieve settings.");
                    isFaceSettingOK = false;
                }
            }
            catch (WebException excWeb)
            {
                // For a protocol error the response is cast to HttpWebResponse to print its
                // status, and the flag is cleared in both branches.
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isFaceSettingOK = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isFaceSettingOK = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isFaceSettingOK = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isFaceSettingOK = false;
            }
        }

        /// <summary>
        /// Accepts only text with exactly four dot-separated parts that also parses as an address;
        /// for example "10.0.0" has three parts and returns false before TryParse is reached. Null,
        /// empty or whitespace input returns false.
        /// </summary>
        public bool ValidateIPv4(string ipString)
        {
            if (string.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }

            // The part count is checked first because IPAddress.TryParse also accepts shortened
            // forms such as "1.2", which this method rejects.
            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }

            System.Net.IPAddress trialAddress;
            return System.Net.IPAddress.TryParse(ipString, out trialAddress);
        }

        /// <summary>
        /// Stores the address for all later calls, then probes it; isConnected is true only for an
        /// HTTP 200 within three seconds.
        /// </summary>
        public async Task CheckConnection(string ipAddress)
        {
            // The address is stored before the request, so it stays stored even when the probe
            // fails.
            deviceIPAddress = ipAddress;
            var url = $"http://{deviceIPAddress}/cgi/GetCameraTime";
            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                // The three-second Timeout makes an unreachable device surface as a
                // TaskCanceledException, which the last catch block turns into isConnected =
                // false.
                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                var response = await client.PostAsync(url, null);
                // Any non-200 status, including an authentication rejection, counts as not
                // connected; the body is never read.
                if (response.StatusCode == HttpStatusCode.OK)
                    isConnected = true;
                else
                    isConnected = false;
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isConnected = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isConnected = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isConnected = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isConnected = false;
            }
        }

        /// <summary>
        /// Posts all thirteen face-recognition values from the FaceModel as a URL-encoded form.
        /// Success is judged only by the body, not the status code.
        /// </summary>
        public async Task Update(FaceModel fm)
        {
            var url = $"http://{deviceIPAddress}/form/faceCfgSet";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                // Each value is sent as its ToString() text under the device's field name; no
                // range checks happen here, so out-of-range values reach the device unchanged.
                var values = new Dictionary<string, string>
                {
                   { "cap_interval", fm.CapInterval.ToString() },
                   { "cap_goodness", fm.CapGoodness.ToString() },
                   { "cap_blur", fm.CapBlur.ToString() },
                   { "rec_liveness", fm.RecLiveness.ToString() },
                   { "rec_score", fm.RecScore.ToString() },
                   { "rec_times", fm.RecTimes.ToString() },
                   { "rec_distance", fm.RecDistance.ToString() },
                   { "face_expos", fm.FaceExpos.ToString() },
                   { "temp_offset", fm.TempOffset.ToString() },
                   { "relay_time", fm.RelayTime.ToString() },
                   { "relay_state", fm.RelayState.ToString() },
                   { "io_mode", fm.IOMode.ToString() },
                   { "temp_detect_mode", fm.TempDetectMode.ToString()}
                };

                var parameters = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(url, parameters);
                var readData = await response.Content.ReadAsStringAsync();
                // The body must contain "$STATE$=1" followed by a newline; the status code is
                // ignored, so a 200 response without that text still counts as failed.
                if (readData.Contains("$STATE$=1\n"))
                {
                    Console.WriteLine($"Settings are saved.");
                    isUpdated = true;
                }
                else
                {
                    Console.WriteLine($"Settings failed to save.");
                    isUpdated = false;
                }
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isUpdated = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isUpdated = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isUpdated = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isUpdated = false;
            }
        }

        /// <summary>
        /// Sends an empty POST to start temperature calibration; isCalibrated is true only when the
        /// whole body is exactly "$STATE$=1" plus a newline.
        /// </summary>
        public async Task CalibrateTemperature()
        {
            var url = $"http://{deviceIPAddress}/form/tempCalibrate";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                   Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                var response = await client.PostAsync(url, null);
                var readData = await response.Content.ReadAsStringAsync();
                // An exact comparison, stricter than the Contains checks used elsewhere: any extra
                // characters around the marker make this fail.
                if (readData == "$STATE$=1\n")
                {
                    Console.WriteLine($"Temperature is calibrated.");
                    isCalibrated = true;
                }
                else
                {
                    Console.WriteLine($"Failed to calibrate temperature.");
                    isCalibrated = false;
                }
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isCalibrated = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isCalibrated = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isCalibrated = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isCalibrated = false;
            }
        }

        /// <summary>
        /// Sends an empty POST to the reboot form; isReboot reports only that the request returned
        /// 200, not that the device came back.
        /// </summary>
        public async Task Reboot()
        {
            var url = $"http://{deviceIPAddress}/form/reboot";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                   Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                var response = await client.PostAsync(url, null);

                // The body is not read, so a 200 response is the only success signal.
                if (response.StatusCode == HttpStatusCode.OK)
                    isReboot = true;
                else
                    isReboot = false;
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isReboot = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isReboot = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isReboot = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isReboot = false;
            }
        }

        /// <summary>
        /// Returns the current instant as Unix time in milliseconds, formed as whole seconds
        /// followed by three zeros; for example 1700000000 seconds becomes "1700000000000".
        /// </summary>
        private string GetLocalTime()
        {
            DateTime localDateTime = DateTime.Now;

            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // DateTime.Now is converted to UTC before subtracting the UTC epoch, so the result
            // does not depend on the local zone; the cast to Int64 drops the fractional seconds.
            var unixTimestamp = ((Int64)(localDateTime.ToUniversalTime() - epoch).TotalSeconds).ToString();
            // Appending "000" instead of multiplying keeps the sub-second part at zero.
            unixTimestamp += "000";
            return unixTimestamp;
        }

        /// <summary>
        /// Maps the machine's current UTC offset in minutes to its position in a fixed table and
        /// returns that index as text. For example, an offset of +480 minutes returns "26" and UTC
        /// itself returns "13".
        /// </summary>
        private string GetTimeZone()
        {
            // Thirty-three offsets in ascending order; the device receives the position in this
            // list, not the minutes, so the order must not change.
            int[] timeZoneArray = { -720, -660, -600, -540, -480, -420, -360, -300, -240,
                                    -210, -180, -120, -60, 0, 60, 120, 180, 210, 240, 270,
                                    300, 330, 345, 360, 390, 420, 480, 540, 570, 600, 660,
                                    720, 780 };

            //create TimeZone object
            TimeZone localtimeZone = TimeZone.CurrentTimeZone;
            //get utc offset from datetime.now
            TimeSpan ts = localtimeZone.GetUtcOffset(DateTime.Now);
            //get total minutes from ts
            var utcOffsetTotalMinutes = (int)ts.TotalMinutes;
            //locate utcOffsetTotalMinutes from timeZoneArray
            for (int index = 0; index < timeZoneArray.Length; index++)
            {
                // Matching is exact, so an offset missing from the table falls through to "0", the
                // same index as the first entry (−720).
                if (timeZoneArray[index] == utcOffsetTotalMinutes)
                {
                    return index.ToString();
                }
            }
            //failed to gather timezone, return default
            return "0";
        }

        /// <summary>
        /// Sends this machine's clock and time-zone index to the device; isSetLocalTime depends
        /// only on an HTTP 200, and the body is not checked.
        /// </summary>
        public async Task SyncLocalTime()
        {
            var url = $"http://{deviceIPAddress}/form/CameraTimeSet";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                // Both values are computed when the request is built, so the clock sent is the
                // moment just before posting.
                var values = new Dictionary<string, string>
                {
                   { "localtime", GetLocalTime() },
                   { "Tzone", GetTimeZone() }
                };

                var parameters = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(url, parameters);
                if (response.StatusCode == HttpStatusCode.OK)
                    isSetLocalTime = true;
                else
                    isSetLocalTime = false;
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isSetLocalTime = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isSetLocalTime = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isSetLocalTime = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isSetLocalTime = false;
            }
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS lists for this host's own name, skipping IPv6
        /// entries; with none found, a fixed fallback string is returned.
        /// </summary>
        private string GetLocalIPAddress()
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                // Only InterNetwork (IPv4) entries are accepted, and the list order decides which
                // address wins when the host has several.
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            // The fallback comes back whether or not it belongs to this machine, so SetServer can
            // send it as the server address.
            return "192.168.1.1";
        }

        /// <summary>
        /// Posts an "uploadServer" message to the device naming this host's address with
        /// "/api/face" appended, along with a port and a heartbeat interval; isSetServer depends
        /// only on an HTTP 200.
        /// </summary>
        public async Task SetServer()
        {
            var url = $"http://{deviceIPAddress}/cgi/face.cgi";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                // The address comes from GetLocalIPAddress at call time, so on a multi-homed host
                // the first IPv4 entry is the one sent.
                var values = new Dictionary<string, string>
                {
                   { "Msg",        "uploadServer" },
                   { "Serverip",   GetLocalIPAddress() + "/api/face" },
                   { "Port",       "8085" },
                   { "HeartInterval", "60" }
                };

                var parameters = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(url, parameters);

                if (response.StatusCode == HttpStatusCode.OK)
                    isSetServer = true;
                else
                    isSetServer = false;
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isSetServer = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isSetServer = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isSetServer = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isSetServer = false;
            }
        }


        private string GetIPfromString(string rawText)
        {
            // The lazy (.*?) stops at the nearest closing quote, so each match is one quoted value
            // rather than everything between the first and last quote.
            var outputs = Regex.Matches(rawText, @"'(.*?)'");

            string[] quoted = new string[outputs.Count];

            for (int i = 0; i < quoted.Length; i++)
            {
                quoted[i] = outputs[i].Groups[1].Value;
            }
            // All matches are copied, but only the first is returned.
            return quoted.Length > 0 ? quoted[0] : "";
        }

        /// <summary>
        /// Reads the network page and fills the five Out* properties from the lines holding their
        /// id markers. It has no timeout of its own, so the HttpClient default applies.
        /// </summary>
        public async Task GetNetworkSettings()
        {
            var url = $"http://{deviceIPAddress}/browse/settings/network.asp";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue }
                };

                var response = await client.PostAsync(url, null);
                var readData = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var indS = 0;
                    var indE = 0;

                    string outIPAddr = "id=\"outIPAddrGet\"";
                    string outMaskAddr = "id=\"outMaskAddrGet\"";
                    string outGateway = "id=\"outGatewayGet\"";
                    string outDNSFirstServer = "id=\"outDNSFirstServerGet\"";
                    string outDNSSecondServer = "id=\"outDNSSecondServerGet\"";
                    // All five markers must be present before any scanning, which guarantees every
                    // IndexOf below is non-negative; if any marker is missing, no property is
                    // changed.
                    if (!new[] { outIPAddr, outMaskAddr, outGateway, outDNSFirstServer, outDNSSecondServer }.All(readData.Contains))
                    {
                        Console.WriteLine($"Cannot retrieve network settings.");
                        isNetworkSettingOK = false;
                        return;
                    }

                    //outIpAddress of network settings
                    indS = readData.IndexOf(outIPAddr);
                    // Scans forward from the marker to the next newline, so the slice is the rest
                    // of that line; if no newline follows, indexing past the end throws
                    // IndexOutOfRangeException, which none of the catch blocks below lists.
                    var idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }  
                    indE = idx;
                    // The first single-quoted value on the line becomes the property, or an empty
                    // string if the line has no quotes; the same pattern repeats for the other
                    // four fields.
                    OutIPAddr = GetIPfromString(readData.Substring(indS, indE - indS));

                    //outMaskIpAddress of network settings
                    indS = readData.IndexOf(outMaskAddr);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    OutMaskAddr = GetIPfromString(readData.Substring(indS, indE - indS));

                    //outGateway of network settings
                    indS = readData.IndexOf(outGateway);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    OutGateway = GetIPfromString(readData.Substring(indS, indE - indS));

                    //outDNSFirstServer of network settings
                    indS = readData.IndexOf(outDNSFirstServer);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    OutDNSPrimary = GetIPfromString(readData.Substring(indS, indE - indS));

                    //outDNSSecondServer of network settings
                    indS = readData.IndexOf(outDNSSecondServer);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    OutDNSSecondary = GetIPfromString(readData.Substring(indS, indE - indS));

                    isNetworkSettingOK = true;
                }
                else
                {
                    Console.WriteLine($"Cannot retrieve network settings.");
                    isNetworkSettingOK = false;
                }
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isNetworkSettingOK = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isNetworkSettingOK = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isNetworkSettingOK = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isNetworkSettingOK = false;
            }
        }

        /// <summary>
        /// Posts a static network configuration built from the five arguments; isNetworkUpdated
        /// requires both an HTTP 200 and "$STATE$=1" in the body.
        /// </summary>
        public async Task UpdateNetwork(string outIPAddr, string outMaskAddr, string outGateway,
                                        string outDNSPrimary, string outDNSSecondary)
        {
            var url = $"http://{deviceIPAddress}/form/netparaCfg";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                // The argument strings are sent as given, without ValidateIPv4, and the constant
                // fields send DHCPenable as "0" on every call.
                var values = new Dictionary<string, string>
                {
                    { "flag", "1" },
                    { "language", "cn" },
                    { "DHCPenable", "0" },
                    { "outIPAddr", outIPAddr },
                    { "outMaskAddr", outMaskAddr },
                    { "outGateway", outGateway },
                    { "outDNSFirstServer", outDNSPrimary },
                    { "outDNSSecondServer", outDNSSecondary }
                };

                var parameters = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(url, parameters);
                var responseString = response.Content.ReadAsStringAsync().Result;
                // Here Contains has no trailing newline, unlike the check in Update, so the marker
                // may be followed by anything.
                if (response.StatusCode == HttpStatusCode.OK && responseString.Contains("$STATE$=1"))
                    isNetworkUpdated = true;
                else
                    isNetworkUpdated = false;
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isNetworkUpdated = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isNetworkUpdated = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isNetworkUpdated = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isNetworkUpdated = false;
            }
        }

        /// <summary>
        /// Strips the id marker, the type/value attribute text, "/&gt;" and single quotes from one
        /// line, then parses what remains as an int. For example, `id="StartMin_" type="text"
        /// value='30'/&gt;` reduces to "30" and returns 30.
        /// </summary>
        private int GetValue(string rawText, string removeString)
        {
            // Stays −1 when parsing fails, so callers receive −1 as the stored value.
            var idx = -1;
            rawText = rawText.Replace(removeString, "");
            // This literal includes the double quotes, so it matches only that exact spacing and
            // quoting; any other form is left in place and makes the parse fail.
            rawText = rawText.Replace("type=\"text\" value=", "");
            rawText = rawText.Replace("/>", "").Replace("'", "").Trim();
            try
            {
                // int.Parse throws on leftover text, an empty string or overflow, and all of these
                // land in the catch below.
                idx = int.Parse(rawText);
            }
            catch
            {
                // A failed parse also clears isLightSettingOk, which is why GetLightSetting sets
                // that flag to true before parsing any field.
                Console.WriteLine("Error occured to get a value");
                isLightSettingOk = false;
            }
            return idx;
        }

        /// <summary>
        /// Reads the camera settings page and fills the eight Light* properties, one line per id
        /// marker. It has no timeout of its own, so the HttpClient default applies.
        /// </summary>
        public async Task GetLightSetting()
        {
            var url = $"http://{deviceIPAddress}/browse/settings/cameraSet.asp";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue }
                };

                var response = await client.PostAsync(url, null);
                var readData = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var indS = 0;
                    var indE = 0;
                    // Set true first so that any missing marker or failed parse below can clear
                    // it; the flag ends true only if all eight values were read.
                    isLightSettingOk = true;

                    string lightMode = "id=\"LightMode_\"";
                    string startHour = "id=\"StartHour_\"";
                    string startMin = "id=\"StartMin_\"";
                    string endHour = "id=\"EndHour_\"";
                    string endMin = "id=\"EndMin_\"";
                    string lightSwitch = "id=\"LightSwitch_\"";
                    string brightManual = "id=\"BrightManu_\"";
                    string brightAuto = "id=\"BrightAuto_\"";

                    // Unlike GetNetworkSettings, markers are not checked up front; each field is
                    // handled on its own, and a missing marker clears the flag but lets the
                    // remaining fields be read.
                    indS = readData.IndexOf(lightMode);
                    var idx = indS + 1;
                    // The newline scan runs before the indS check, so for a missing marker (indS =
                    // −1) it starts at index 0 and its result is discarded; a marker with no
                    // newline after it throws IndexOutOfRangeException.
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    // Only a found marker is parsed; the other blocks leave their property at its
                    // previous value when the marker is missing.
                    if (indS >= 0)
                    {
                        LightMode = GetValue(readData.Substring(indS, indE - indS), lightMode);
                    }
                    else
                    {
                        // LightMode is the only field reset, to 0, when its marker is missing; the
                        // others keep their previous values.
                        LightMode = 0;
                        isLightSettingOk = false;
                    }

                    indS = readData.IndexOf(startHour);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    if (indS >= 0)
                    {
                        LightStartHour = GetValue(readData.Substring(indS, indE - indS), startHour);
                    }
                    else
                    {
                        isLightSettingOk = false;
                    }

                    indS = readData.IndexOf(startMin);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    if (indS >= 0)
                    {
                        LightStartMin = GetValue(readData.Substring(indS, indE - indS), startMin);
                    }
                    else
                    {
                        isLightSettingOk = false;
                    }

                    indS = readData.IndexOf(endHour);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    if (indS >= 0)
                    {
                        LightEndHour = GetValue(readData.Substring(indS, indE - indS), endHour);
                    }
                    else
                    {
                        isLightSettingOk = false;
                    }

                    indS = readData.IndexOf(endMin);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    if (indS >= 0)
                    {
                        LightEndMin = GetValue(readData.Substring(indS, indE - indS), endMin);
                    }
                    else
                    {
                        isLightSettingOk = false;
                    }

                    indS = readData.IndexOf(lightSwitch);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    if (indS >= 0)
                    {
                        LightSwitch = GetValue(readData.Substring(indS, indE - indS), lightSwitch);
                    }
                    else
                    {
                        isLightSettingOk = false;
                    }

                    indS = readData.IndexOf(brightAuto);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    if (indS >= 0)
                    {
                        LightBrightAuto = GetValue(readData.Substring(indS, indE - indS), brightAuto);
                    }
                    else
                    {
                        isLightSettingOk = false;
                    }

                    indS = readData.IndexOf(brightManual);
                    idx = indS + 1;
                    while (readData[idx] != '\n')
                    {
                        idx++;
                    }
                    indE = idx;
                    if (indS >= 0)
                    {
                        LightBrightManual = GetValue(readData.Substring(indS, indE - indS), brightManual);
                    }
                    else
                    {
                        isLightSettingOk = false;
                    }
                }
                else
                {
                    Console.WriteLine($"Cannot retrieve light settings.");
                    isLightSettingOk = false;
                }
            }
            catch (WebException excWeb)
            {
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isLightSettingOk = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isLightSettingOk = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isLightSettingOk = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isLightSettingOk = false;
            }
        }

        /// <summary>
        /// Posts either the scheduled-brightness fields or the manual switch and brightness fields,
        /// chosen by lightMode, and on a confirmed save copies all eight arguments into the Light*
        /// properties.
        /// </summary>
        public async Task SetLightCfg(int lightMode, int lightStartHour, int lightStartMin,
                                       int lightEndHour, int lightEndMin, int lightBrightAuto,
                                       int lightBrightManual, int lightSwitch)
        {
            var url = $"http://{deviceIPAddress}/form/lightSet";

            try
            {
                // Authentication
                var authValue = new AuthenticationHeaderValue("Basic",
                  Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

                var client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = authValue },
                    Timeout = TimeSpan.FromSeconds(3)
                };

                // Both field sets are built every time, but only one is sent; the schedule fields
                // are omitted in manual mode, and the switch and manual brightness are omitted in
                // the other mode.
                var valuesAuto = new Dictionary<string, string>
                {
                    { "LightMode", "1" },
                    { "StartHour", lightStartHour.ToString() },
                    { "StartMin", lightStartMin.ToString() },
                    { "EndHour", lightEndHour.ToString() },
                    { "EndMin", lightEndMin.ToString() },
                    { "BrightAuto", lightBrightAuto.ToString() }
                };

                var valuesManual = new Dictionary<string, string>
                {
                    { "LightMode", "2" },
                    { "LightSwitch", lightSwitch.ToString() },
                    { "BrightManu", lightBrightManual.ToString() }
                };
                Dictionary<string, string> values;

                // Only 1 selects the schedule set; any other value, such as 0 or 3, sends
                // LightMode "2" with the manual fields.
                if (lightMode == 1)
                {
                    values = valuesAuto;
                }
                else
                {
                    values = valuesManual;
                }

                var parameters = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(url, parameters);
                var responseString = response.Content.ReadAsStringAsync().Result;
                // Success needs both an HTTP 200 and "$STATE$=1" in the body, matching the check
                // in UpdateNetwork.
                if (response.StatusCode == HttpStatusCode.OK && responseString.Contains("$STATE$=1"))
                {
                    // On success the properties take the arguments exactly as passed, including
                    // those not sent, so lightMode 3 is stored as 3 even though "2" was posted.
                    isLightCfgUpdated = true;

                    /*overwrite current value*/
                    LightMode = lightMode;
                    LightStartHour = lightStartHour;
                    LightStartMin = lightStartMin;
                    LightEndHour = lightEndHour;
                    LightEndMin = lightEndMin;
                    LightSwitch = lightSwitch;
                    LightBrightAuto = lightBrightAuto;
                    LightBrightManual = lightBrightManual;
                }
                else
                    isLightCfgUpdated = false;
            }
            catch (WebException excWeb)
            {
                // Every failure path only clears isLightCfgUpdated and leaves the Light*
                // properties as they were before the call.
                if (excWeb.Status == WebExceptionStatus.ProtocolError)
                {
                    var hresp = (HttpWebResponse)excWeb.Response;
                    Console.WriteLine("\nAuthentication Failed, " + hresp.StatusCode.ToString());
                    Console.WriteLine("Status Code: " + ((int)hresp.StatusCode).ToString());
                    Console.WriteLine("Status Description: " + hresp.StatusDescription);
                    isLightCfgUpdated = false;
                }
                Console.WriteLine("Caught Exception: " + excWeb.Message);
                Console.WriteLine("Stack: " + excWeb.StackTrace);
                isLightCfgUpdated = false;
            }
            catch (HttpRequestException exHttp)
            {
                Console.WriteLine("Server is not responding, Err: {0}", exHttp.Message);
                isLightCfgUpdated = false;
            }
            catch (TaskCanceledException exTask)
            {
                Console.WriteLine("Err: {0}", exTask.Message);
                isLightCfgUpdated = false;
            }
        }
    }
}
