using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using DB.Model;
using GrpcClients;
using Newtonsoft.Json.Linq;
using PeterO.Cbor;
using Service.Configuration;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The service program (Service.dll beside the tests) started for one edition, as its install
    /// folder holds it: config.xml pointing at the server stand-in, driver/ and cmd.exe from
    /// stubs/driver-tools, the reader and driver stand-ins running.
    /// </summary>
    public abstract class RunningService : IDisposable
    {
        public const string Card = "card-1";
        public readonly StandInServer Server = new StandInServer();
        /// <summary>
        /// Stdout lines of the driver and service processes, filled by the output handlers in Start
        /// and consumed by WaitFor; a line taken while waiting for other text is gone for good.
        /// </summary>
        private readonly BlockingCollection<string> _driverLines = new BlockingCollection<string>();
        private readonly BlockingCollection<string> _serviceLines = new BlockingCollection<string>();
        private readonly Process _reader, _driver, _service;
        public string Channel;

        protected RunningService(string edition, string driverName)
        {
            string bin = AppContext.BaseDirectory;
            var root = new DirectoryInfo(bin);
            // Walks up from the test output folder until a folder holding stubs/driver-tools turns
            // up; that folder is the repository root used for the stub builds below.
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "driver-tools")))
                root = root.Parent;
            Directory.CreateDirectory(Path.Combine(bin, "driver"));
            foreach (var file in Directory.GetFiles(Path.Combine(root.FullName, "stubs", "driver-tools")))
                File.Copy(file, Path.Combine(bin, file.EndsWith("cmd.exe") ? "" : "driver", Path.GetFileName(file)), true);
            File.Delete(Path.Combine(bin, "config.xml"));
            new Config { Dev = new Config.Development { ServerAddress = Server.Address, Offline = "online" } }.Save();

            string stubs = Path.Combine(root.FullName, "stubs");
            // The folder above the target-framework folder names the build configuration, e.g.
            // bin/Debug/net10.0 gives "Debug", so the stubs are taken from the same
            // configuration's builds.
            string configuration = new DirectoryInfo(bin).Parent.Name;
            try
            {
                _reader = Start(Path.Combine(stubs, "TagReader", "bin", configuration, "net10.0", "TagReader.dll"), "8340 --card " + Card, null);
                _driver = Start(Path.Combine(stubs, "Driver", "bin", configuration, "net10.0", "Driver.dll"), driverName, _driverLines);
                _service = Start(Path.Combine(bin, "Service.dll"), edition, _serviceLines);
                // The gRPC port depends on the edition: "SmartPhone" uses 8338 and every other
                // edition, the empty one included, uses 8339.
                ServiceManagerGrpcApi.SetPort(edition == "SmartPhone" ? 8338 : 8339);
                // Both waits must succeed before the INIT below, or the message would be written
                // before the driver is connected or the service is listening.
                WaitFor(_driverLines, "connected");
                WaitFor(_serviceLines, "Listening on");

                // INIT on the broadcast channel allocates this test's channel.
                string[] init = Exchange("ffffffff 86 0011223344556677");
                Assert.Equal("FFFFFFFF", init[0]);
                Assert.StartsWith("0011223344556677", init[2]);
                // The INIT reply payload echoes the 8-byte nonce (16 hex digits), and the next 4
                // bytes (8 hex digits) are the newly allocated channel id.
                Channel = init[2].Substring(16, 8);
            }
            catch
            {
                // A process started before the failure would otherwise keep running, because xUnit
                // never disposes a fixture whose constructor threw; Dispose skips the ones still
                // null.
                Dispose();
                throw;
            }
        }

        private static Process Start(string dll, string arguments, BlockingCollection<string> lines)
        {
            // Standard input is always redirected so Send can write to the driver; stdout is
            // captured only when a line collection is given, so the reader's output is not read.
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = lines != null
            };
            info.Environment["DALDABEX_PING_DESTINATION"] = "127.0.0.1";
            var process = Process.Start(info);
            if (lines != null)
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            // The handler is attached before reading starts, so no early line is missed.
            if (lines != null)
                process.BeginOutputReadLine();
            return process;
        }

        public string WaitFor(string text) => WaitFor(_serviceLines, text);

        public void Send(string message) => _driver.StandardInput.WriteLine(message);

        /// <summary>
        /// Each TryTake waits up to 30 s for the next line, so the timeout counts from the last
        /// line seen, not from the call; lines that do not match are dropped.
        /// </summary>
        private static string WaitFor(BlockingCollection<string> lines, string text)
        {
            string line;
            while (lines.TryTake(out line, 30000))
                if (line.Contains(text))
                    return line;
            throw new TimeoutException("no line with " + text);
        }

        /// <summary>
        /// Sends one CTAPHID message through the driver stand-in and returns the next reply that is
        /// not a keepalive, as channel, command and payload.
        /// </summary>
        public string[] Exchange(string message)
        {
            // Null only reads, which lets a test pick up a reply to a request sent earlier with
            // Send.
            if (message != null)
                Send(message);
            string line;
            // Driver lines look like "< channel command payload"; index 2 after splitting is the
            // command, and BB (keepalive) replies are skipped.
            do
                line = WaitFor(_driverLines, "< ");
            while (line.Split(' ')[2] == "BB");
            // Drops the "< " and appends "" so a reply with no payload still has three parts, e.g.
            // "< 1A2B3C4D 91" gives ["1A2B3C4D", "91", ""].
            return line.Substring(2).Split(' ').Concat(new[] { "" }).Take(3).ToArray();
        }

        /// <summary>
        /// Waits for a keepalive (of the given status).
        /// </summary>
        public string NextKeepAlive(string status = "") => WaitFor(_driverLines, " BB " + status);

        public void Dispose()
        {
            foreach (var process in new[] { _service, _driver, _reader }.Where(p => p != null))
            {
                // Kills the whole process tree, then waits so the ports and copied files are
                // released before the next fixture starts.
                process.Kill(true);
                process.WaitForExit();
            }
            Server.Dispose();
        }
    }

    public class AccessKeyService : RunningService
    {
        public AccessKeyService() : base("", "AccessKey")
        {
            // Online access-key tests need the service to report itself connected before the first
            // request.
            WaitFor("Network status changed: Connected");
        }
    }

    public class AccessKeyServiceTests : IClassFixture<AccessKeyService>
    {
        private readonly AccessKeyService _service;

        public AccessKeyServiceTests(AccessKeyService service)
        {
            _service = service;
        }

        [Fact]
        public void OnlineRequestsGoToTheServerWithTheCardIdAndTheAnswerComesBackFramed()
        {
            // Start registered the app with the server.
            Assert.False(string.IsNullOrEmpty(Config.Load().AppID));
            // A PING longer than one report comes back whole.
            string ping = Convert.ToHexString(RandomNumberGenerator.GetBytes(150));
            // PING (81) must echo all 150 bytes unchanged on the test's channel.
            Assert.Equal(new[] { _service.Channel, "81", ping }, _service.Exchange($"{_service.Channel} 81 {ping}"));

            // A CBOR (90) request with payload 04 is sent without reading; Pending returns once
            // the server holds it for the card.
            _service.Send($"{_service.Channel} 90 04");
            JToken pending = _service.Server.Pending(RunningService.Card);
            Assert.Equal("04", (string)pending["message"]);
            // A keepalive shows the service is waiting on the server; the answer is posted only
            // after it, and Exchange(null) then reads the relayed reply.
            _service.NextKeepAlive();
            string answer = "00" + Convert.ToHexString(RandomNumberGenerator.GetBytes(90));
            _service.Server.Call(HttpMethod.Post, $"operator/answer/{pending["id"]}", new { msgResponse = answer });
            Assert.Equal(new[] { _service.Channel, "90", answer }, _service.Exchange(null));
        }

        [Fact]
        public void CancelEndsThePendingRequestWithKeepAliveCancelAndDropsItsAnswer()
        {
            _service.Send($"{_service.Channel} 90 04");
            JToken pending = _service.Server.Pending(RunningService.Card);
            _service.NextKeepAlive();
            // CANCEL (91) carries no payload; the pending CBOR request ends with status 2D instead
            // of an answer.
            Assert.Equal(new[] { _service.Channel, "90", "2D" }, _service.Exchange($"{_service.Channel} 91"));
            // A late answer for the cancelled request must not come out as the reply to the PING
            // below.
            _service.Server.Call(HttpMethod.Post, $"operator/answer/{pending["id"]}", new { msgResponse = "00A0" });
            // The next reply belongs to the next request, not to the cancelled one.
            Assert.Equal(new[] { _service.Channel, "81", "AB" }, _service.Exchange($"{_service.Channel} 81 AB"));
            // A command the transport does not know is refused on its channel.
            Assert.Equal(new[] { _service.Channel, "BF", "01" }, _service.Exchange($"{_service.Channel} 83 00"));
        }

        [Fact]
        public void OfflineAssertionIsLoggedThenSyncedWithTheStoreWhenOnlineAgain()
        {
            // Seeds a security key and credential for the reader's card, keeping the credential's
            // private key to check the signature below.
            SecurityKey key = OfflineStore.Seed(out ECDsa credentialKey, sk => { sk.DeviceId = RunningService.Card; sk.PinStatus = false; });
            Credential credential = key.Credential;
            credential.Token = "offline-token";
            credential.Save();
            // The server copies hold sign count 7 and max attempts 9, values the local store only
            // gets from a sync once the service is online again.
            _service.Server.Call(HttpMethod.Post, "operator/credentials", new[] { new { ID = credential.Id, SignCount = 7 } });
            _service.Server.Call(HttpMethod.Post, "operator/security-keys", new[] { new { ID = RunningService.Card, CredentialID = credential.Id, key.Pin, PinStatus = false, Retries = 8, MaxAttempts = 9, ExpireTime = DateTimeOffset.UtcNow.AddDays(2).ToUnixTimeMilliseconds() } });

            Assert.True(ServiceManagerGrpcApi.SetDevMode(_service.Server.Address, "offline").success);
            _service.WaitFor("Network status changed: Disconnected");
            byte[] clientDataHash = RandomNumberGenerator.GetBytes(32);
            // getAssertion (02) request: CBOR map with key 1 the relying-party id and key 2 the
            // 32-byte client data hash.
            string request = "02" + Convert.ToHexString(CBORObject.NewMap().Add(1, OfflineStore.RpId).Add(2, clientDataHash).EncodeToBytes());
            string[] reply = _service.Exchange($"{_service.Channel} 90 {request}");
            Assert.StartsWith("00", reply[2]);
            // Strips the leading status byte 00; in the response map key 2 is authenticator data
            // and key 3 the signature.
            CBORObject assertion = CBORObject.DecodeFromBytes(Convert.FromHexString(reply[2]).Skip(1).ToArray());
            byte[] authData = assertion[2].GetByteString();
            // The signature covers authenticator data followed by the client data hash, as ECDSA
            // over SHA-256 in DER form.
            Assert.True(credentialKey.VerifyData(authData.Concat(clientDataHash).ToArray(), assertion[3].GetByteString(), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            Assert.Contains(Model<OfflineLog>.FindAll(), log => log.CredID == credential.Id && log.DeviceID == RunningService.Card);
            // More than one sync batch (30) waits: every row must reach the server.
            long last = Model<OfflineLog>.FindAll().Max(l => l.ID);
            // Adds 34 rows after the highest id so ids do not collide; with the assertion's row
            // that is 35 for this credential, more than one batch of 30.
            for (long id = last + 1; id <= last + 34; id++)
                Model<OfflineLog>.Insert(new OfflineLog { ID = id, Time = DateTime.UtcNow.ToString("o"), CredID = credential.Id, RPId = OfflineStore.RpId, RPName = "rp", UserId = "u", UserName = "u", UserDisplayName = "u", DeviceID = RunningService.Card, Token = "t" + id });

            Assert.True(ServiceManagerGrpcApi.SetDevMode(_service.Server.Address, "online").success);
            _service.WaitFor("Network status changed: Connected");
            // Polls up to 100 × 100 ms until the local log is empty and the sign count has come
            // back from the server.
            for (int i = 0; i < 100 && (Model<OfflineLog>.FindAll().Count > 0 || Credential.FindById(credential.Id).SignCount != "7"); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Empty(Model<OfflineLog>.FindAll());
            Assert.Equal(35, _service.Server.Call(HttpMethod.Get, "operator/offline-logs").Count(log => (string)log["credentialId"] == credential.Id));
            Assert.Equal("7", Credential.FindById(credential.Id).SignCount);
            // Max attempts is polled apart from the logs, so it may arrive after them.
            for (int i = 0; i < 50 && SecurityKey.FindByDeviceID(RunningService.Card).MaxAttempts != "9"; i++)
                System.Threading.Thread.Sleep(100);
            Assert.Equal("9", SecurityKey.FindByDeviceID(RunningService.Card).MaxAttempts);
        }
    }
}

namespace Security.Tests
{
    public class PairingToolService : RunningService
    {
        public PairingToolService() : base("SmartPhone", "PairingTool") { }
    }

    public class PairingToolServiceTests : IClassFixture<PairingToolService>
    {
        private readonly PairingToolService _service;

        public PairingToolServiceTests(PairingToolService service)
        {
            _service = service;
        }

        [Fact]
        public void RequestsGoToThePairedPhoneWithTheProximityIdAndCancelFollowsThem()
        {
            string channel = _service.Channel;
            // No phone paired and no OBR: refused.
            Assert.Equal(new[] { channel, "90", "7F" }, _service.Exchange($"{channel} 90 04"));
            // OBR and no phone paired: the request and its cancel go to the OBR user's phone.
            Assert.True(ServiceManagerGrpcApi.EnableOBR("obr-token", "alice").success);
            _service.Send($"{channel} 90 04");
            JToken obr = _service.Server.Pending("obr-token");
            Assert.Equal(new[] { channel, "90", "2D" }, _service.Exchange($"{channel} 91"));
            // The second pending item for the token, not the first request, holds the cancel
            // message.
            Assert.Equal("BE0000", (string)_service.Server.Call(HttpMethod.Get, "operator/pending?to=obr-token").Single(p => (int)p["id"] != (int)obr["id"])["request"]["Message"]);
            // OBR is turned off so the next requests go only to the paired phone.
            Assert.True(ServiceManagerGrpcApi.DisableOBR().success);

            var phone = new ServiceManagerGRPC.Device { DeviceID = "phone-1", Model = "Pixel", Name = "Ana's phone", PairedAt = DateTime.UtcNow.ToString() };
            Assert.True(ServiceManagerGrpcApi.UpdateDeviceInfo(phone).success);
            _service.Send($"{channel} 90 04");
            JToken request = _service.Server.Pending("phone-1")["request"];
            // The request is framed as command, two-byte length and payload: 90, 0001, 04.
            Assert.Equal("90000104", (string)request["Message"]);
            Assert.Equal(channel, (string)request["ChannelID"]);
            // Proximity id is 40 hex characters.
            Assert.Equal(40, ((string)request["ProximityID"]).Length);
            // Once the phone has the request, the keepalives ask for the user there.
            _service.NextKeepAlive("02");
            string answer = "00" + Convert.ToHexString(RandomNumberGenerator.GetBytes(70));
            JToken id = _service.Server.Call(HttpMethod.Get, "operator/pending?to=phone-1").Single()["id"];
            // The phone's answer uses the same framing, e.g. a 71-byte answer gives data "90" +
            // "0047" + answer; the driver then gets only the answer.
            _service.Server.Call(HttpMethod.Post, $"operator/answer/{id}", new { data = $"90{answer.Length / 2:X4}{answer}" });
            Assert.Equal(new[] { channel, "90", answer }, _service.Exchange(null));

            _service.Send($"{channel} 90 04");
            JToken first = _service.Server.Pending("phone-1");
            Assert.Equal(new[] { channel, "90", "2D" }, _service.Exchange($"{channel} 91"));
            // The cancel for the paired phone follows the first request as a separate pending
            // item.
            JToken cancel = _service.Server.Call(HttpMethod.Get, "operator/pending?to=phone-1").Single(p => (int)p["id"] != (int)first["id"])["request"];
            Assert.Equal("BE0000", (string)cancel["Message"]);
        }
    }
}
