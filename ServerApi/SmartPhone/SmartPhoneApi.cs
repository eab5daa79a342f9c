using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Service.Configuration;

namespace ServerApi.SmartPhone
{
    /// <summary>
    /// The server's SmartPhone API: REST calls for pairing and updates, and with connectSocket the
    /// socket that relays CTAP requests to the phone.
    /// </summary>
    public class SmartPhoneApi
    {
        private const string RELEASE_SERVER_ADDRESS = "https://api.server.example/v2";
        private HttpClient _http;

        public string ServerAddress { get; }
        public SocketIO SocketIO { get; }

        public SmartPhoneApi(string serverAddress, string token, bool connectSocket, ProxyConfig proxy)
        {
            ServerAddress = serverAddress.TrimEnd('/');
            _http = Utilities.Utils.GetHttpClient(proxy, token, TimeSpan.FromSeconds(30));
            if (connectSocket)
            {
                SocketIO = new SocketIO(ServerAddress, token, proxy == null ? null : Utilities.Utils.GetProxy(proxy));
            }
        }

        public bool IsDevicePaired(string deviceId)
        {
            return (bool)JObject.Parse(Request(HttpMethod.Get, "devices/" + Uri.EscapeDataString(deviceId)))["paired"];
        }

        /// <summary>
        /// Null when no phone has been paired with this app.
        /// </summary>
        public Device? GetLastPairedDevice()
        {
            return JsonConvert.DeserializeObject<Device?>(Request(HttpMethod.Get, "devices/last"));
        }

        /// <summary>
        /// The pairing link the phone opens; the GUI shows it as a QR code.
        /// </summary>
        public string GetNewQrCode()
        {
            return (string)JObject.Parse(Request(HttpMethod.Post, "qrcode"))["link"];
        }

        public static string GetLastVersion()
        {
            return (string)JObject.Parse(FromConfig().Request(HttpMethod.Get, "version"))["version"];
        }

        /// <summary>
        /// Saves the installer as setup.exe beside this assembly, where Updater.Install runs it.
        /// </summary>
        public static void DownloadLatestVersion()
        {
            var api = FromConfig();
            var response = api._http.Send(new HttpRequestMessage(HttpMethod.Get, api.ServerAddress + "/smartphone/download"));
            response.EnsureSuccessStatusCode();
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "setup.exe");
            File.WriteAllBytes(path, response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
        }

        /// <summary>
        /// Tells the server this PC's name; false when the server refuses it.
        /// </summary>
        public static bool SendPcName(string name)
        {
            var api = FromConfig();
            var request = new HttpRequestMessage(HttpMethod.Post, api.ServerAddress + "/smartphone/pc-name")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { name }), Encoding.UTF8, "application/json")
            };
            return api._http.Send(request).IsSuccessStatusCode;
        }

        /// <summary>
        /// The static calls follow config.xml: the dev-mode server address when set, else the release
        /// address, through the configured proxy.
        /// </summary>
        private static SmartPhoneApi FromConfig()
        {
            Config config = Config.Load();
            ProxyConfig proxy = null;
            if (config.Proxy != null)
            {
                proxy = new ProxyConfig()
                {
                    Source = config.Proxy.Source,
                    Host = config.Proxy.Host,
                    Port = config.Proxy.Port,
                    Username = config.Proxy.Username,
                    Password = config.Proxy.Password
                };
            }
            return new SmartPhoneApi(config.Dev?.ServerAddress ?? RELEASE_SERVER_ADDRESS, config.Token, false, proxy);
        }

        private string Request(HttpMethod method, string path)
        {
            var response = _http.Send(new HttpRequestMessage(method, $"{ServerAddress}/smartphone/{path}"));
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
