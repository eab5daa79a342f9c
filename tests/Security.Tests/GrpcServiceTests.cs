using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Grpc.Core;
using GrpcClients;
using Microsoft.AspNetCore.Builder;
using Service.Configuration;
using Service.ServiceManager;
using ServiceManagerGRPC;
using Xunit;
using static Service.Constants;
using ServiceMain = Service.ServiceManager.Service;

namespace Security.Tests
{
    /// <summary>
    /// The ServiceManager gRPC service on a free loopback port, called through GrpcClients, with the driver
    /// stand-in (stubs/driver-tools: cmd.exe, devcon and the scripts) copied to a temp folder.
    /// </summary>
    public class GrpcServiceTests : IDisposable
    {
        private readonly string _configPath = Path.Combine(AppContext.BaseDirectory, "config.xml");
        private readonly string _configBefore;
        private readonly string _pathBefore = Environment.GetEnvironmentVariable("PATH");
        private readonly string _scriptsBefore = LanraLix.Constants.DriverScriptsPath;
        private readonly string _driverDir = Directory.CreateTempSubdirectory().FullName;
        private readonly WebApplication _app;

        public GrpcServiceTests()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "driver-tools")))
                root = root.Parent;
            foreach (var file in Directory.GetFiles(Path.Combine(root.FullName, "stubs", "driver-tools")))
                File.Copy(file, Path.Combine(_driverDir, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("PATH", _driverDir + Path.PathSeparator + _pathBefore);
            LanraLix.Constants.DriverScriptsPath = _driverDir;
            _configBefore = File.Exists(_configPath) ? File.ReadAllText(_configPath) : null;
            File.Delete(_configPath);

            ServiceMain.Init(SecurityKeyNames.AccessKey);
            ServiceMain.GlobalConfig = new Config() { Token = "token-1", AppID = "app-1" };
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _app = ServiceManagerGrpcService.Host(port);
            ServiceManagerGrpcApi.SetPort(port);
        }

        [Fact]
        public void TheSevenCallsChangeTheServiceAndSaveConfig()
        {
            // The first status check installs the stand-in device, enabled.
            Assert.True(ServiceManagerGrpcApi.GetConfig().IsDriverEnabled);
            GRPCResponse disabled = ServiceManagerGrpcApi.DisableDriver();
            Assert.True(disabled.success, disabled.message);
            Assert.False(ServiceManagerGrpcApi.GetConfig().IsDriverEnabled);
            Assert.True(ServiceManagerGrpcApi.EnableDriver().success);

            var pairedAt = new DateTime(2024, 5, 1, 10, 30, 0);
            Assert.True(ServiceManagerGrpcApi.UpdateDeviceInfo(new Device() { DeviceID = "phone-1", Model = "Pixel 8", Name = "Bob's phone", PairedAt = pairedAt.ToString() }).success);
            Assert.True(ServiceManagerGrpcApi.EnableOBR("obr-token", "alice").success);
            Assert.True(ServiceManagerGrpcApi.SetDevMode("http://127.0.0.1:9/v2", "offline").success);

            Config saved = Config.Load();
            Assert.Equal(("phone-1", "Pixel 8", "Bob's phone", pairedAt), (saved.PairedDevice.DeviceID, saved.PairedDevice.Model, saved.PairedDevice.Name, saved.PairedDevice.PairedAt));
            Assert.Equal(("obr-token", "alice"), (saved.OBR.AccessToken, saved.OBR.UserName));
            Assert.Equal(("http://127.0.0.1:9/v2", "offline"), (saved.Dev.ServerAddress, saved.Dev.Offline));

            ServiceManagerConfig config = ServiceManagerGrpcApi.GetConfig();
            Assert.Equal(("token-1", "app-1", true), (config.Token, config.AppID, config.IsDriverEnabled));
            Assert.Equal(("phone-1", "alice", "offline"), (config.PairedDevice.DeviceID, config.OBR.UserName, config.Dev.Offline));
            // IxteVio re-initialises only when the config it holds differs from the service's.
            Assert.True(config == ServiceManagerGrpcApi.GetConfig());

            Assert.True(ServiceManagerGrpcApi.DisableOBR().success);
            // The PairingTool CLI sends no offline mode.
            ServiceManagerGrpcApi.SetDevMode("http://127.0.0.1:8/v2");
            saved = Config.Load();
            Assert.Null(saved.OBR);
            Assert.Equal(("http://127.0.0.1:8/v2", null), (saved.Dev.ServerAddress, saved.Dev.Offline));
            Assert.True(config != ServiceManagerGrpcApi.GetConfig());
        }

        [Fact]
        public async Task ABadPairingTimeIsRefusedAndAStoppedServiceThrows()
        {
            GRPCResponse response = ServiceManagerGrpcApi.UpdateDeviceInfo(new Device() { DeviceID = "phone-1", PairedAt = "yesterday" });
            Assert.False(response.success);
            Assert.NotEmpty(response.message);
            Assert.Null(ServiceManagerGrpcApi.GetConfig().PairedDevice);
            Assert.False(File.Exists(_configPath));

            await _app.StopAsync();
            Assert.Throws<RpcException>(() => ServiceManagerGrpcApi.GetConfig());
        }

        public void Dispose()
        {
            _app.StopAsync().Wait();
            ((IDisposable)_app).Dispose();
            Environment.SetEnvironmentVariable("PATH", _pathBefore);
            LanraLix.Constants.DriverScriptsPath = _scriptsBefore;
            Directory.Delete(_driverDir, true);
            if (_configBefore == null)
                File.Delete(_configPath);
            else
                File.WriteAllText(_configPath, _configBefore);
        }
    }
}
