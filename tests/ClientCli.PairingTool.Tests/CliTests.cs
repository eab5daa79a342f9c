using GrpcClients;
using Service.Configuration;
using Xunit;
using static Service.Constants;

namespace ClientCli.Tests
{
    /// <summary>
    /// The PairingTool edition: Main leaves the gRPC client on the PairingTool service's port.
    /// </summary>
    public class CliTests : Cli
    {
        private void Up()
        {
            Up(SecurityKeyNames.SmartPhone, 8338);
        }

        [Fact]
        public void StatusShowsTheServiceDriverAndPairedDeviceOrTheNotRunningLine()
        {
            Assert.Contains("PairingTool Service is not running", Run("status"));

            new Config { PairedDevice = new Config.Device { DeviceID = "phone-1", Model = "Pixel 8", Name = "Bob's phone" } }.Save();
            Up();
            string up = Run("status");
            Assert.DoesNotContain("Custom Endpoint", up);
            Assert.Contains("PairingTool Service is running.\nDriver is ", up);
            Assert.Contains("Paired Devices:\n\t\t{ \"DeviceID\": \"phone-1\", \"Model\": \"Pixel 8\"", up);
        }

        [Fact]
        public void StartStopAndRestartRunTheScripts()
        {
            Run("start");
            int pid = Pid("service");
            Assert.NotEqual(0, pid);
            Run("restart");
            Assert.NotEqual(pid, Pid("service"));
            Run("stop");
            Assert.Equal(0, Pid("service"));
        }

        [Fact]
        public void DriverOptionSwitchesTheDriver()
        {
            Up();
            Assert.DoesNotContain("driver failed", Run("start", "-d"));
            Assert.DoesNotContain("driver failed", Run("stop", "-d"));
            Assert.Contains("Driver is Disabled", Run("status"));
        }

        [Fact]
        public void DevModeSetsTheEndpointAndOfflineModeThenRestarts()
        {
            Up();
            Run("dev-mode", "-a", "http://127.0.0.1:9/v2", "-o", "offline");
            Assert.Equal(("http://127.0.0.1:9/v2", "offline"), (Config.Load().Dev.ServerAddress, Config.Load().Dev.Offline));
            Assert.Contains("Custom Endpoint Is Enabled\nServer Address: http://127.0.0.1:9/v2\n", Run("status"));
            Assert.NotEqual(0, Pid("service"));

            Run("dev-mode", "-d", "-a", "http://127.0.0.1:9/v2");
            Assert.Equal(("https://idmp.example/v2", null), (Config.Load().Dev.ServerAddress, Config.Load().Dev.Offline));
        }

        [Fact]
        public void ProxyVerbsTakeTheAcceptedCombinationsOnly()
        {
            Run("set-proxy");
            Assert.Contains("Proxy source: System default proxy settings", Run("get-proxy"));
            Run("set-proxy", "-A", "127.0.0.1", "-P", "3128", "-u", "bob", "-p", "secret");
            Assert.Contains("IP address and port: 127.0.0.1:3128\n\tCredentials:\n\t{\n\t\tUsername: bob", Run("get-proxy"));
            Assert.Equal("Invalid argument!\n", Run("set-proxy", "-A", "127.0.0.1", "-P", "3128", "-p", "secret"));
            Assert.Contains("Proxy settings removed successfully.\nService restarted successfully.", Run("remove-proxy"));
            Assert.Contains("No proxy settings configured.", Run("get-proxy"));
        }

        [Fact]
        public void PinPolicyIsSetByAnAdministratorToAKnownPolicyOnly()
        {
            // These tests run as root, the administrator here.
            Assert.Contains("Invalid PIN policy!", Run("set-pin-policy", "-p", "PinRequired"));
            Assert.Contains("No PIN policy is set.", Run("get-pin-policy"));
            Assert.Contains("PIN policy set successfully.", Run("set-pin-policy", "-p", "pin_required"));
            Assert.Contains("The PIN Policy is: PinRequired", Run("get-pin-policy"));
        }

        [Fact]
        public void ABadVerbPrintsTheHelp()
        {
            string help = Run("pair");
            Assert.Contains("Copyright (c) 2022 Evvovia Technologies Inc.", help);
            Assert.Contains("Try '--help' after each command for more information.", help);
        }
    }
}
