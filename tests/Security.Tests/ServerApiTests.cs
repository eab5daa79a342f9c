using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerApi.AccessKey;
using ServerApi.SmartPhone;
using Service.Configuration;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The vendor-server stand-in (stubs/server/server.js) on a free loopback port, and its operator side.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly Process _node;
        private readonly HttpClient _http = new HttpClient();
        public string Address { get; }

        public StandInServer()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "server", "server.js")))
                root = root.Parent;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _node = Process.Start(new ProcessStartInfo("node", $"stubs/server/server.js {port}") { WorkingDirectory = root.FullName });
            Address = $"http://127.0.0.1:{port}/v2";
            for (int i = 0; i < 100 && Try(() => new TcpClient("127.0.0.1", port).Dispose()) != null; i++)
                Thread.Sleep(100);
        }

        private static Exception Try(Action action)
        {
            try { action(); return null; } catch (Exception e) { return e; }
        }

        /// <summary>
        /// Calls an operator (or phone) endpoint and returns its JSON answer.
        /// </summary>
        public JToken Call(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path.StartsWith("http") ? path : $"{Address}/{path}");
            if (body != null)
                request.Content = body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = _http.Send(request);
            response.EnsureSuccessStatusCode();
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Waits until a request addressed to `to` is pending, as the phone or the cloud key sees it.
        /// </summary>
        public JToken Pending(string to)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                var items = Call(HttpMethod.Get, "operator/pending?to=" + to);
                if (items.Any())
                    return items.Single();
            }
            throw new TimeoutException("nothing pending for " + to);
        }

        public void Dispose()
        {
            _node.Kill(true);
            _node.Dispose();
        }
    }

    public class ServerApiTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public ServerApiTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void GuiPairsAPhoneThroughTheQrCodeLink()
        {
            var api = new SmartPhoneApi(_server.Address, "gui-token", false, null);
            Assert.Null(api.GetLastPairedDevice());

            string link = api.GetNewQrCode();
            _server.Call(HttpMethod.Post, link, new { Id = "phone-1", Model = "Pixel 8", Name = "Bob's phone" });

            Device? device = api.GetLastPairedDevice();
            Assert.Equal("phone-1", device?.Id);
            Assert.Equal("Pixel 8", device?.Model);
            Assert.NotEqual(default(DateTime), device?.PairedTime);
            Assert.True(api.IsDevicePaired("phone-1"));
            Assert.False(api.IsDevicePaired("phone-2"));
            // Another app's token sees none of this app's phones.
            Assert.False(new SmartPhoneApi(_server.Address, "other-token", false, null).IsDevicePaired("phone-1"));
        }

        [Fact]
        public void UpdateCallsFollowTheDevModeAddressInConfig()
        {
            _server.Call(HttpMethod.Put, "operator/version", new { version = "1.0.1" });
            var installer = new byte[] { 0x4d, 0x5a, 0x90, 0x00 };
            _server.Call(HttpMethod.Put, "operator/installer", new ByteArrayContent(installer));
            var configPath = Path.Combine(AppContext.BaseDirectory, "config.xml");
            var before = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
            try
            {
                new Config() { Dev = new Config.Development() { ServerAddress = _server.Address } }.Save();
                Assert.Equal("1.0.1", SmartPhoneApi.GetLastVersion());
                SmartPhoneApi.DownloadLatestVersion();
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "setup.exe")));
            }
            finally
            {
                File.Delete(Path.Combine(AppContext.BaseDirectory, "setup.exe"));
                if (before == null)
                    File.Delete(configPath);
                else
                    File.WriteAllText(configPath, before);
            }
        }

        [Fact]
        public void PcNameGoesToTheServerOnceAndBrowserSignInHandsTheTokensBack()
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "config.xml");
            var pcNamePath = Path.Combine(AppContext.BaseDirectory, "pcname.txt");
            var before = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
            try
            {
                File.Delete(pcNamePath);
                new Config() { Token = "pc-token", Dev = new Config.Development() { ServerAddress = _server.Address } }.Save();
                Assert.True(Service.Utilities.Utils.IsPcNameChanged());
                Service.Utilities.Utils.SendPcNameToServer();
                Assert.Equal(Environment.MachineName, (string)_server.Call(HttpMethod.Get, "operator/pc-names")["pc-token"]);
                Assert.False(Service.Utilities.Utils.IsPcNameChanged());
            }
            finally
            {
                File.Delete(pcNamePath);
                if (before == null)
                    File.Delete(configPath);
                else
                    File.WriteAllText(configPath, before);
            }

            var browser = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = false });
            var signIn = browser.PostAsync(new Uri(new Uri(_server.Address), "/login"),
                new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "ann b&c" })).Result;
            Assert.Equal(HttpStatusCode.Found, signIn.StatusCode);
            Assert.Equal(("daldabex", "login"), (signIn.Headers.Location.Scheme, signIn.Headers.Location.Host));
            var query = System.Web.HttpUtility.ParseQueryString(signIn.Headers.Location.Query);
            Assert.Equal("ann b&c", query["username"]);
            var login = Assert.Single(_server.Call(HttpMethod.Get, "operator/logins"), l => (string)l["access_token"] == query["access_token"]);
            Assert.Equal(query["refresh_token"], (string)login["refresh_token"]);
        }

        [Fact]
        public void ProxyIsTheSystemOneOrTheManualHostWithItsCredentials()
        {
            Assert.Same(HttpClient.DefaultProxy, ServerApi.Utilities.Utils.GetProxy(new ServerApi.ProxyConfig() { Source = Config.ProxySource.System }));
            var manual = (WebProxy)ServerApi.Utilities.Utils.GetProxy(new ServerApi.ProxyConfig()
                { Source = Config.ProxySource.Manual, Host = "127.0.0.1", Port = "3128", Username = "ann", Password = "pw" });
            Assert.Equal(new Uri("http://127.0.0.1:3128/"), manual.Address);
            Assert.Equal("ann", ((NetworkCredential)manual.Credentials).UserName);
            Assert.Null(((WebProxy)ServerApi.Utilities.Utils.GetProxy(new ServerApi.ProxyConfig()
                { Source = Config.ProxySource.Manual, Host = "127.0.0.1", Port = "3128" })).Credentials);
        }

        [Fact]
        public void SocketRelaysARequestToThePhoneAndTheAnswerBack()
        {
            var api = new SmartPhoneApi(_server.Address, "service-token", true, null);
            var delivered = new TaskCompletionSource<SocketRequest>();
            var answered = new TaskCompletionSource<SocketResponse?>();
            api.SocketIO.MessageDeliveredEventHandler += (s, r) => delivered.TrySetResult(r);
            api.SocketIO.SocketResponseReadyEventHandler += (s, r) => answered.TrySetResult(r);

            api.SocketIO.Send(new SocketRequest() { RequestID = 7, DeviceID = "phone-9", Message = "8300010b", ProximityID = "a1b2", ChannelID = "01020304" });

            var pending = _server.Pending("phone-9");
            Assert.Equal("a1b2", (string)pending["request"]["ProximityID"]);
            Assert.True(delivered.Task.Wait(5000));
            Assert.Equal(7, delivered.Task.Result.RequestID);
            _server.Call(HttpMethod.Post, $"operator/answer/{pending["id"]}", new { data = "830001" + "00", getInfo = "a1" });
            Assert.True(answered.Task.Wait(5000));
            Assert.Equal((ushort?)7, answered.Task.Result?.RequestID);
            Assert.Equal("83000100", answered.Task.Result?.Data);
            Assert.Equal("a1", answered.Task.Result?.GetInfo);
        }

        [Fact]
        public void AccessKeyAppRegistersAndItsMessageIsAnsweredByTheOperator()
        {
            InitResponse init = new AccessKeyApi(_server.Address, null, null, null).Init();
            Assert.False(string.IsNullOrEmpty(init.AppID) || string.IsNullOrEmpty(init.Token) || string.IsNullOrEmpty(init.PublicKey));
            var api = new AccessKeyApi(_server.Address, init.AppID, init.Token, null);

            var reply = Task.Run(() => api.SendMessage("card-1", "04", 5));
            var pending = _server.Pending("card-1");
            Assert.Equal("04", (string)pending["message"]);
            Assert.False(reply.IsCompleted);
            _server.Call(HttpMethod.Post, $"operator/answer/{pending["id"]}", new
            {
                msgResponse = "00a1",
                offline = new { hasOfflineAccess = true, credentialId = "cred-1", deviceId = "card-1" }
            });

            RestApiResponse response = reply.Result;
            Assert.Equal("00a1", response.MsgResponse);
            Assert.Equal(5, response.TaskID);
            Assert.True(response.OfflineAccess?.HasOfflineAccess);
            Assert.Equal("cred-1", response.OfflineAccess?.CredentialID);
        }

        [Fact]
        public void OfflineLogsAndSyncGoToTheServerAndAnswersComeFromItsRecords()
        {
            InitResponse init = new AccessKeyApi(_server.Address, null, null, null).Init();
            var api = new AccessKeyApi(_server.Address, init.AppID, init.Token, null);

            Assert.True(api.SendOfflineLogs("{\"logs\":[{\"credentialId\":\"cred-7\",\"deviceId\":\"card-7\"}]}"));
            Assert.Contains(_server.Call(HttpMethod.Get, "operator/offline-logs"), l => (string)l["credentialId"] == "cred-7");
            // An app the server does not know is refused.
            var stranger = new AccessKeyApi(_server.Address, "app", "not-a-token", null);
            Assert.False(stranger.SendOfflineLogs("{\"logs\":[]}"));
            Assert.Throws<HttpRequestException>(() => stranger.SendMessage("card-7", "04", 1));

            _server.Call(HttpMethod.Post, "operator/credentials", new[] { new { ID = "cred-7", SignCount = 5 } });
            _server.Call(HttpMethod.Post, "operator/security-keys", new[] { new SecurityKeySyncResponse()
                { ID = "card-7", CredentialID = "cred-7", Pin = "1234", PinStatus = true, Retries = 3, MaxAttempts = 8, ExpireTime = 86400000 } });

            var credentials = api.SyncCredentials(new[]
            {
                new CredentialSyncRequest() { CredentialID = "cred-7", SignCount = 9 },
                new CredentialSyncRequest() { CredentialID = "cred-gone", SignCount = 1 }
            });
            Assert.Equal(9, Assert.Single(credentials).SignCount);
            Assert.Null(credentials.Find(c => c.ID == "cred-gone").ID);

            var keys = api.SyncSecurityKeys(new[] { new SecurityKeySyncRequest() { ID = "card-7" }, new SecurityKeySyncRequest() { ID = "card-gone" } });
            var key = Assert.Single(keys);
            Assert.Equal(("cred-7", "1234", 3, 8, 86400000L), (key.CredentialID, key.Pin, key.Retries, key.MaxAttempts, key.ExpireTime));
        }
    }
}
