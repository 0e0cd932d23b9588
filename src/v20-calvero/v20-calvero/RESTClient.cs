/*
 * Fetches an instrument's order or position book from the v20 instruments endpoint at a given MT4
 * time and deserializes the JSON into the wrapper types. The bearer token lives in a static field
 * that InitializeCredentials sets, so it must run before any request. Settings come from the DLL's
 * own .config file, read once when the class initializes, each looked up under the Description
 * attribute of a ConfigKeys member. A non-success status writes the status and body into err and
 * returns null, while exceptions from sending or parsing go to the caller.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace v20_calvero {
    public static class RESTClient {

        /// <summary>
        /// One client serves all requests; it also serves as the lock that serializes log writes.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private static readonly string dllPath = typeof(RESTClient).Assembly.Location;
        private static readonly KeyValueConfigurationCollection settings = ConfigurationManager.OpenExeConfiguration(dllPath).AppSettings.Settings;
        private static string token;

        private static string Setting(ConfigKeys key) {
            return settings[typeof(ConfigKeys).GetField(key.ToString()).GetCustomAttribute<DescriptionAttribute>().Description].Value;
        }

        public static void WriteLog(string message) {
            // bool.Parse accepts only true or false, in any case, and throws on other text.
            if (bool.Parse(Setting(ConfigKeys.LogEnabled))) {
                var folder = Path.Combine(Path.GetDirectoryName(dllPath), Setting(ConfigKeys.LogSubFolder));
                Directory.CreateDirectory(folder);
                lock (client) {
                    File.AppendAllText(Path.Combine(folder, Setting(ConfigKeys.LogFileName)), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// This overload stores its argument as the token unchanged.
        /// </summary>
        public static string InitializeCredentials(string server) {
            token = server;
            return token;
        }

        public static string InitializeCredentials(string server, string tokenHex) {
            // With decryption off, the hex string itself becomes the token.
            if (!bool.Parse(Setting(ConfigKeys.DecryptTokenEnabled))) {
                return InitializeCredentials(tokenHex);
            }
            using (var aes = Aes.Create()) {
                // A 32-byte SHA-256 hash makes this AES-256.
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(server));
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                // Only the first 32 hex chars are read, two per byte; a shorter string makes
                // Substring throw.
                var barr = Enumerable.Range(0, 16).Select(i => Convert.ToByte(tokenHex.Substring(i * 2, 2), 16)).ToArray();
                // A single 16-byte block without padding gives back exactly 16 bytes.
                barr = aes.CreateDecryptor().TransformFinalBlock(barr, 0, 16);
                // The bytes become 32 lowercase hex chars, so 0x01 0xAB becomes "01ab".
                return InitializeCredentials(BitConverter.ToString(barr).Replace("-", "").ToLower());
            }
        }

        public static OrderBookWrapper orderBookRequest(string instrument, int mt4Time, StringBuilder err) {
            return bookRequest<OrderBookWrapper>(instrument + "/orderBook", mt4Time, err);
        }

        public static PositionBookWrapper positionBookRequest(string instrument, int mt4Time, StringBuilder err) {
            return bookRequest<PositionBookWrapper>(instrument + "/positionBook", mt4Time, err);
        }

        private static T bookRequest<T>(string path, int mt4Time, StringBuilder err) where T : class {
            // The "s" format has no zone, so Z is appended: MT4 time 10:10 with offset 0 gives
            // ...?time=2026-12-01T10:10:00Z.
            var url = (bool.Parse(Setting(ConfigKeys.TLSEnabled)) ? "https://" : "http://") + Setting(ConfigKeys.Environment)
                + "/v3/instruments/" + path + "?time=" + TimeUtil.mt4TimeToUtc(mt4Time).ToString("s") + "Z";
            WriteLog("GET " + url);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Result blocks the calling thread until the response arrives.
            var response = client.SendAsync(request).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode) {
                // For example "404 NotFound: " followed by the response body.
                StringUtil.writeString((int)response.StatusCode + " " + response.StatusCode + ": " + body, err);
                return null;
            }
            return JsonConvert.DeserializeObject<T>(body);
        }
    }
}
