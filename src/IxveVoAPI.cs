/*
 * Wraps a remote billing-and-DNS web API, keeps one string encrypted on local disk for the current
 * Windows user, and writes log output to the console and a rolling file. Each API method
 * serializes an anonymous object, holding the shared credentials, an action name and its
 * parameters, to JSON and posts it to one endpoint over a shared HttpClient, then reads back JSON.
 * Failures are caught, logged and turned into a null, -1, false or error-marked result, so callers
 * must check results rather than catch exceptions. The static constructor fixes the storage folder
 * before any protected-data call runs, and logging sets itself up lazily on first use.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using Serilog;
using Serilog.Core;

namespace IxveVo.Shared
{
    public static class IxveVoApi
    {
        /// <summary>
        /// Sent in the body of every API request alongside the action name.
        /// </summary>
        private static string apiUsername = "API_USERNAME";
        private static string apiPassword = "API_PASSWORD";
        // IXVEVO_HOST, when set, points both URLs at another host, such as a local stand-in.
        private static string apiHost = Environment.GetEnvironmentVariable("IXVEVO_HOST") ?? "https://www.hosting.example";
        /// <summary>
        /// Static initializers run in textual order, so apiHost must stay declared above these two
        /// URLs or they would be built without the host prefix.
        /// </summary>
        private static string apiUrl = apiHost + "/billing/modules/addons/whmcsapimodule/response.php";
        private static string remoteIpReflectUrl = apiHost + "/billing/modules/addons/dns_client/reflect.php";

        /// <summary>
        /// Passed to both Protect and Unprotect, and the two must match, so changing these bytes
        /// makes any existing data.config undecryptable.
        /// </summary>
        private static byte[] sAddEntropy = { 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Shared by every API call except GetExternalIP, which uses its own short-lived client.
        /// </summary>
        static HttpClient hClient = new HttpClient();
        /// <summary>
        /// Stays "./" if looking up the application data folder throws.
        /// </summary>
        static string basePath = "./";

        /// <summary>
        /// Created on first use by setupLogger; the static constructor's own log calls trigger that
        /// creation.
        /// </summary>
        private static Logger logger = null;

        /// <summary>
        /// Chooses where data.config lives before any protected-data method can run.
        /// </summary>
        static IxveVoApi()
        {

            try
            {
                // If CreateDirectory below throws, basePath keeps this folder rather than the
                // IxveVo subfolder, so the file then sits directly under the user's application
                // data folder.
                basePath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string newPath = System.IO.Path.Combine(basePath, "IxveVo");
                if (!Directory.Exists(newPath))
                {
                    Directory.CreateDirectory(newPath);
                }
                basePath = newPath;
            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }
            WriteDebug("Basepath: " + basePath);
        }


        /// <summary>
        /// Returns the decrypted contents of data.config as UTF-8 text, or null when the file is
        /// empty or newly created, or when decryption fails.
        /// </summary>
        public static string GetProtectedData()
        {
            try
            {
                // OpenOrCreate makes the first call create an empty file instead of throwing when
                // it is missing.
                using (FileStream fs = new FileStream(Path.Combine(basePath, "data.config"), FileMode.OpenOrCreate, FileAccess.Read))
                {
                    var confBytes = new byte[fs.Length];

                    // A zero-length file skips decryption and falls through to return null.
                    if (confBytes.Length > 0)
                    {
                        fs.Read(confBytes, 0, confBytes.Length);
                        WriteDebug("Protected Data: " + confBytes.Length);
                        // CurrentUser scope means only the same Windows user account can decrypt
                        // what SetProtectedData wrote.
                        byte[] outBytes = ProtectedData.Unprotect(confBytes, sAddEntropy, DataProtectionScope.CurrentUser);
                        return System.Text.Encoding.UTF8.GetString(outBytes);
                    }
                }
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("Data was not decrypted. An error occurred.");
                Console.WriteLine(ex.ToString());

                WriteError(ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of the text for the current user and overwrites data.config
        /// with them; encryption errors are logged and the file is left unchanged.
        /// </summary>
        public static void SetProtectedData(string dataToProtect)
        {
            try
            {
                using (FileStream fs = new FileStream(Path.Combine(basePath, "data.config"), FileMode.OpenOrCreate, FileAccess.Write))
                {
                    var confBytes = System.Text.Encoding.UTF8.GetBytes(dataToProtect);
                    byte[] outBytes = ProtectedData.Protect(confBytes, sAddEntropy, DataProtectionScope.CurrentUser);

                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Write(outBytes, 0, outBytes.Length);
                    // OpenOrCreate does not truncate, so without this a 200-byte payload written
                    // over an older 300-byte one would leave 100 stale bytes and the next
                    // Unprotect would fail.
                    fs.SetLength(outBytes.Length);
                }
            }
            catch (CryptographicException ex)
            {
                WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Shape of the authenticate_user reply; Login also returns it with Result left null when
        /// the HTTP status is not a success.
        /// </summary>
        public class UserLoginDetails
        {
            [JsonProperty("result")]
            public string Result { get; set; }
            [JsonProperty("userid")]
            public int UserId { get; set; }
            [JsonProperty("passwordhash")]
            public string PasswordHash { get; set; }

            /// <summary>
            /// Excluded from JSON; true only when Result is "success" in any letter case, so a
            /// null, blank or "internal_error" result counts as a failed login.
            /// </summary>
            [JsonIgnore]
            public bool LoginSucceeded { get { return !string.IsNullOrWhiteSpace(Result) && Result.Equals("success", StringComparison.CurrentCultureIgnoreCase); } }
        }

        /// <summary>
        /// Update API with new IP
        /// </summary>
        public static async Task UpdateIp(int userId, IPAddress oldIp, IPAddress newIp)
        {
            // Nothing is returned, and the reply is only logged, so callers cannot tell whether
            // the service accepted the new address.
            try
            {
                var postData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        username = apiUsername,
                        password = apiPassword,
                        action = "dns_update_ip",
                        responsetype = 1,
                        oldip = oldIp.ToString(),
                        newip = newIp.ToString(),
                        clientid = userId
                    }));
                // The request body is masked as "****" because it carries the API credentials.
                WriteDebug("API dns_update_ip: " + apiUrl + " Req: ****");
                var apiResult = await hClient.PostAsync(apiUrl, postData);
                var response = await apiResult.Content.ReadAsStringAsync();
                WriteDebug("API dns_update_ip: " + apiResult.StatusCode + " Response: " + response);

            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Sets the active network for the user
        /// </summary>
        /// <returns>True when the service accepted the switch</returns>
        public static async Task<bool> SetActiveNetwork(int userId, int networkID)
        {
            try
            {
                var postData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        username = apiUsername,
                        password = apiPassword,
                        action = "set_active_network",
                        responsetype = 1,
                        network_id = networkID,
                        clientid = userId
                    }));
                WriteDebug("API set_active_network: " + apiUrl + " Req: ****");
                var apiResult = await hClient.PostAsync(apiUrl, postData);
                var response = await apiResult.Content.ReadAsStringAsync();
                WriteDebug("API set_active_network: " + apiResult.StatusCode + " Response: " + response);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<APIDataResponse>(response);
                // Needs both a success status code and a "success" result; the null-conditional
                // covers a body that deserializes to null, so that case returns false instead of
                // throwing.
                return apiResult.IsSuccessStatusCode && "success".Equals(result?.Result, StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Each public log method first makes sure the logger exists, then writes at its own level.
        /// </summary>
        public static void WriteError(string logMessage)
        {
            setupLogger();
            // The null-conditional drops the message quietly if setupLogger could not build a
            // logger.
            logger?.Error(logMessage);
        }

        public static void WriteLog(string logMessage)
        {
            setupLogger();
            logger?.Information(logMessage);
        }

        public static void WriteDebug(string logMessage)
        {
            setupLogger();
            logger?.Debug(logMessage);
        }

        private static void setupLogger()
        {
            try
            {
                // Builds the logger only once; later calls reuse it.
                if (logger == null)
                {

                    string logDirPath = "";
                    try
                    {
                        // Puts a logs folder beside the executing assembly. If that fails,
                        // logDirPath stays empty, so the log file path becomes just "ixvevo.log",
                        // relative to the current working directory.
                        logDirPath = Directory.CreateDirectory(System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs")).FullName;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Could not create logger: " + ex.Message);
                    }

                    // Both sinks are given Verbose as their own minimum, while the logger-wide
                    // minimum level is not set and so stays at Serilog's default. The rolling file
                    // keeps at most 10 files of up to 10485760 bytes (10 MiB) each.
                    logger = new LoggerConfiguration()
                    .WriteTo.Console(Serilog.Events.LogEventLevel.Verbose, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.RollingFile(
                        System.IO.Path.Combine(logDirPath, "ixvevo.log"),
                        Serilog.Events.LogEventLevel.Verbose,
                        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}", null, 10485760, 10)
                    .CreateLogger();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to set up logger: " + ex.Message);
            }


        }

        /// <summary>
        /// Looks up client id based on supplied email address
        /// </summary>
        /// <returns>Client ID or -1 on failure</returns>
        public static async Task<int> GetClientIdByEmail(string emailAddress)
        {
            try
            {
                var postData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        username = apiUsername,
                        password = apiPassword,
                        action = "getClientIDByEmail",
                        responsetype = 1,
                        clientemail = emailAddress
                    }));
                WriteDebug("API getClientIDByEmail: " + apiUrl + " Req: ****");
                var apiResult = await hClient.PostAsync(apiUrl, postData);
                var responseData = await apiResult.Content.ReadAsStringAsync();
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(responseData);
                // A reply with no "data" key or a non-numeric value throws here, and the catch
                // turns that into -1. The response is only logged after a successful parse.
                int clientId = Int32.Parse(result["data"]);
                WriteDebug("API getClientIDByEmail: " + apiResult.StatusCode + " Response: " + responseData);
                return clientId;
            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }
            return -1;
        }

        /// <summary>
        /// Generic result-and-data reply used by SetActiveNetwork and GetCurrentIp.
        /// </summary>
        public class APIDataResponse
        {
            [JsonProperty("result")]
            public string Result { get; set; }
            [JsonProperty("data")]
            public string Data { get; set; }
        }

        /// <summary>
        /// Looks up the current whitelisted ip for the user
        /// </summary>
        public static async Task<IPAddress> GetCurrentIp(int userId)
        {
            try
            {
                var postData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        username = apiUsername,
                        password = apiPassword,
                        action = "dns_get_ip",
                        responsetype = 1,
                        clientid = userId
                    }));
                WriteDebug("API dns_get_ip: " + apiUrl + " Req: ****");
                var apiResult = await hClient.PostAsync(apiUrl, postData);
                var response = await apiResult.Content.ReadAsStringAsync();
                WriteDebug("API dns_get_ip: " + apiResult.StatusCode + " Response: " + response);

                // A non-success status, blank data or unparseable data all fall through to return
                // null.
                if (apiResult.IsSuccessStatusCode)
                {
                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<APIDataResponse>(response);
                    IPAddress ip = null;
                    // A null deserialized reply throws on result.Data and is caught, so it also
                    // yields null.
                    if (!string.IsNullOrWhiteSpace(result.Data) && IPAddress.TryParse(result.Data, out ip))
                    {
                        WriteLog("Current IP: " + ip);
                        return ip;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Gets the current active network data for the user
        /// </summary>
        public static async Task<NetworkInfo> GetCurrentNetwork(int userId)
        {
            try
            {
                var postData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        username = apiUsername,
                        password = apiPassword,
                        action = "get_active_network",
                        responsetype = 1,
                        clientid = userId
                    }));
                WriteDebug("API get_active_network: " + apiUrl + " Req: ****");
                var apiResult = await hClient.PostAsync(apiUrl, postData);
                var response = await apiResult.Content.ReadAsStringAsync();
                WriteDebug("API get_active_network: " + apiResult.StatusCode + " Response: " + response);

                if (apiResult.IsSuccessStatusCode)
                {
                    // The body is returned as deserialized, with no check of any result field.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<NetworkInfo>(response);
                }
            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Lists the networks available to the client; returns null on a non-success status or any
        /// exception.
        /// </summary>
        public static async Task<NetworksAvailable> GetAvailableNetworks(int userId)
        {
            try
            {
                var postData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        username = apiUsername,
                        password = apiPassword,
                        action = "get_all_networks",
                        responsetype = 1,
                        clientid = userId
                    }));
                WriteDebug("API get_all_networks: " + apiUrl + " Req: ****");
                var apiResult = await hClient.PostAsync(apiUrl, postData);
                var response = await apiResult.Content.ReadAsStringAsync();
                WriteDebug("API get_all_networks: " + apiResult.StatusCode + " Response: " + response);

                if (apiResult.IsSuccessStatusCode)
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<NetworksAvailable>(response);
                }
            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns current external internet IP visible from your machine
        /// </summary>
        public static async Task<IPAddress> GetExternalIP()
        {
            try
            {
                // This local client hides the shared static one inside the block and is disposed
                // after the single GET.
                using (HttpClient hClient = new HttpClient())
                {

                    WriteDebug("API getExternalIP Reflection: " + remoteIpReflectUrl + " ReqGet");
                    var apiResult = await hClient.GetAsync(remoteIpReflectUrl);
                    var response = await apiResult.Content.ReadAsStringAsync();
                    WriteDebug("API GetExternalIP Reflection: " + apiResult.StatusCode + " Response: " + response);

                    if (apiResult.IsSuccessStatusCode)
                    {
                        JsonIPInfo ipInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonIPInfo>(response);
                        WriteLog("External IP: " + ipInfo.ClientIp);
                        IPAddress ip = null;
                        if (IPAddress.TryParse(ipInfo.ClientIp, out ip) || IPAddress.TryParse(ipInfo.IP, out ip))
                        {
                            return ip;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(ex.ToString());
            }

            return null;
        }

        public static async Task<UserLoginDetails> Login(string userName, string password)
        {
            // Pre-created so every path returns an object: Result stays null on a non-success
            // status and becomes "internal_error" on an exception.
            UserLoginDetails uld = new UserLoginDetails();
            try
            {
                var postData = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    new
                    {
                        username = apiUsername,
                        password = apiPassword,
                        action = "authenticate_user",
                        responsetype = 1,
                        useremail = userName,
                        userpassword = password
                    }));
                WriteDebug("API authenticate_user: " + apiUrl + " Req: ****");
                var apiResult = await hClient.PostAsync(apiUrl, postData);
                var response = await apiResult.Content.ReadAsStringAsync();
                // The response body is masked because it can hold the password hash.
                WriteDebug("API authenticate_user: " + apiResult.StatusCode + " Response: ****");

                if (apiResult.IsSuccessStatusCode)
                {
                    // Replaces the pre-created object, so a body of JSON null would make Login
                    // return null.
                    uld = Newtonsoft.Json.JsonConvert.DeserializeObject<UserLoginDetails>(response);
                }

            }
            catch (Exception ex)
            {
                // Marks the object returned to the caller so that LoginSucceeded is false while
                // the failure stays distinguishable from a refused login.
                uld.Result = "internal_error";
                WriteError(ex.ToString());
            }
            return uld;
        }
    }
}
