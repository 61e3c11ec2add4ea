/*
 * Sends one analytics event per call as a JSON POST to a fixed telemetry endpoint. The query
 * string carries the session GUID, app ID, app version and a composite user ID built from three
 * registry identifiers, one of which is created and stored on first use. SendPost returns true on
 * success and otherwise puts a readable error description in ErrorInfo; no exception escapes it.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace CustomActionManaged
{
    public class TelemetryProvider
    {
        private Guid sessionID;
        public Guid SessionID { get { return sessionID; } }

        /// <summary>
        /// Loops until the result differs from Guid.Empty, so this never returns the all-zero GUID.
        /// </summary>
        public static Guid GetNewGuid()
        {
            Guid InGUID;
            do
            {
                InGUID = Guid.NewGuid();
            }
            while (InGUID == Guid.Empty);
            return InGUID;
        }

        /// <summary>
        /// Reads MachineId from the current user's registry hive. When it is missing or empty,
        /// stores a new GUID in N format (32 hex digits, no braces or hyphens) and reads it back.
        /// Any registry error yields an empty string, and the result is lowercased.
        /// </summary>
        private static string GetLoginId()
        {
            string UserID = string.Empty;
            try
            {
                UserID = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalreBex\Unreal Engine\Identifiers", "MachineId", string.Empty)?.ToString();
                if (UserID == null || UserID == string.Empty)
                {
                    Guid RandomID = TelemetryProvider.GetNewGuid();
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\JalreBex\Unreal Engine\Identifiers", "MachineId", RandomID.ToString("N"));
                    UserID = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalreBex\Unreal Engine\Identifiers", "MachineId", string.Empty).ToString();
                }
            }
            catch (Exception) { }

            if (UserID != null)
            {
                return UserID.ToLower();
            }

            return "";
        }

        private static string GetEpicAccountId()
        {
            string EpicAccountId = string.Empty;
            try
            {
                EpicAccountId = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\JalreBex\Unreal Engine\Identifiers", "AccountId", string.Empty).ToString();
            }
            catch (Exception) { }

            if (EpicAccountId != null)
            {
                return EpicAccountId;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads MachineGuid through the process's default registry view and, when that gives null
        /// or empty, retries with RegistryHelper.GetRegKey64; errors yield an empty string.
        /// </summary>
        private static string GetOperatingSystemId()
        {
            string OperatingSystemId = string.Empty;
            try
            {
                OperatingSystemId = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Cryptography", "MachineGuid", string.Empty)?.ToString();
                if (String.IsNullOrEmpty(OperatingSystemId))
                {
                    OperatingSystemId = RegistryHelper.GetRegKey64(RegistryHelper.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
                }
            }
            catch (Exception) { }

            if (OperatingSystemId != null)
            {
                return OperatingSystemId;
            }

            return string.Empty;
        }

        // Combination of the 3 user IDs; Custom ID on device (generated on first run)|Account ID (if one exists on device)|Operating system GUID (if one is found) 
        private static string GenerateAnalyticsUserID()
        {
            // Empty parts keep their separators, so an ID with no account and no OS GUID becomes
            // abc123||.
            return string.Format("{0}|{1}|{2}", GetLoginId(), GetEpicAccountId(), GetOperatingSystemId());
        }

        string AppId = "EpicOnlineServices.Msi";

        /// <summary>
        /// Default app version; the object initializers in TelemetryActions overwrite it with
        /// ProductVersion.
        /// </summary>
        public string AppVersion { get; set; } = GeneratedProjectDefines.Changelist;

        /// <summary>
        /// The environment variable TELEMETRY_API_SERVER, when set, replaces the fixed server.
        /// </summary>
        string APIServer = Environment.GetEnvironmentVariable("TELEMETRY_API_SERVER") ?? "https://api.jalrebex.dev/";
        /// <summary>
        /// As a field initializer, this rereads the registry identifiers, and may create MachineId,
        /// every time a TelemetryProvider is constructed.
        /// </summary>
        string UserID = GenerateAnalyticsUserID();

        public TelemetryProvider(Guid InSessionGuid)
        {
            sessionID = InSessionGuid;
        }

        /// <summary>
        /// The session ID is written in B format and uppercased, for example
        /// {0F8FAD5B-D9CB-469F-A165-70867728950E}; the other values are inserted as they are.
        /// </summary>
        Uri GenerateURI()
        {
            return new Uri(APIServer + string.Format("telemetry/data?SessionID={0}&AppID={1}&AppVersion={2}&UserID={3}&AppEnvironment=unknown&UploadType=eteventstream",
                            SessionID.ToString("B").ToUpper(),
                            AppId,
                            AppVersion,
                            UserID));
        }

        /// <summary>
        /// Returns false at once for null or empty data; otherwise returns true only when
        /// GetResponse completes without throwing, which HttpWebRequest does for success status
        /// codes.
        /// </summary>
        public bool SendPost(string PostData, out string ErrorInfo)
        {
            ErrorInfo = string.Empty;
            if (string.IsNullOrEmpty(PostData))
            {
                ErrorInfo = string.Format("Failed to send analytics event: {0}", "No data provided");
                return false;
            }

            bool bResponseOk = true;
            try
            {
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(GenerateURI());
                Request.Method = "POST";
                Request.ContentType = "application/json; charset=utf-8";
                Request.UserAgent = string.Format("{0} AppVersion={1}", AppId, AppVersion);
                // Five seconds as milliseconds (5000); the limit covers GetRequestStream and
                // GetResponse.
                Request.Timeout = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;

                using (StreamWriter Stream = new StreamWriter(Request.GetRequestStream()))
                {
                    Stream.Write(PostData);
                    Stream.Flush();
                    Stream.Close();
                }

                try
                {
                    // The response body is ignored; disposing the response releases the
                    // connection.
                    using (HttpWebResponse Response = (HttpWebResponse)Request.GetResponse())
                    {
                    }
                }
                catch (WebException e)
                {                    
                    if (e.Response == null)
                    {
                        // No response back from the server meaning we failed sending the request - this could be timeout, no internet access etc        
                        ErrorInfo = string.Format("Failed to send analytics event: {0}", e.Message);
                    }
                    else
                    {
                        // The server did respond back, but it was not an HTTP 200 response - this could mean a 500 Internal Server error, authentication issues etc
                        string ResponseText;
                        // Reading the error body can itself throw, and that lands in the outer
                        // catch, which replaces ErrorInfo with the exception message.
                        using (var responseReader = new StreamReader(e.Response.GetResponseStream()))
                        {
                            ResponseText = responseReader.ReadToEnd();
                        }

                        ErrorInfo = string.Format("Failed to send analytics event. Code = {0}. Desc = {1}. Response = {2}.", ((HttpWebResponse)e.Response).StatusCode, ((HttpWebResponse)e.Response).StatusDescription, ResponseText);
                    }

                    bResponseOk = false;
                }
            }
            catch (Exception exception)
            {
                // Covers failures outside GetResponse, such as creating the URI or writing the
                // request stream.
                ErrorInfo = string.Format("Failed to send analytics event: {0}", exception.Message);
                bResponseOk = false;
            }

            return bResponseOk;
        }
    }
}
