/*
 * Drives the Accesskey edition's CLI verbs end to end through Run: status, the start, stop and
 * restart scripts with their pid files, the driver switch, dev-mode, the proxy and PIN-policy
 * verbs, and the help fallback. Tests that need the service's gRPC answers call Up first, which
 * hosts the service in-process on 8339, the port the constructor points the CLI's client at. On
 * disposal the base stops that host and the scripts' service, and then the tag service is stopped
 * too.
 */
using System.IO;
using GrpcClients;
using Service.Configuration;
using Xunit;
using static Service.Constants;

namespace ClientCli.Tests
{
    public class CliTests : Cli
    {
        public CliTests()
        {
            ServiceManagerGrpcApi.SetPort(8339);
        }

        private void Up()
        {
            Up(SecurityKeyNames.AccessKey, 8339);
        }

        [Fact]
        public void StatusShowsTheServiceAndTheReaderOrTheirNotRunningLines()
        {
            // Nothing is up yet, neither the host nor the scripts, so both not-running lines must
            // show.
            string down = Run("status");
            Assert.Contains("Accesskey Service is not running", down);
            Assert.Contains("Accesskey-reader Service is not running", down);

            Up();
            Run("start", "-r");
            // The reader comes up asynchronously after start -r, so WaitFor polls status up to 100
            // times at 100 ms, giving 10 seconds at most.
            WaitFor(() => Run("status").Contains("Accesskey-reader Service is running."));
            string up = Run("status");
            Assert.Contains("Accesskey Service is running.\nDriver is ", up);
            Assert.Contains("Supported reader Apis: [ PCSC ]\nConnected Devices:\n\t\tStand-in Reader 0", up);
        }

        [Fact]
        public void StartStopAndRestartRunTheScripts()
        {
            Run("start");
            // Pid is 0 when Utils/service.pid is missing, so a changed pid after restart means a
            // new process, and 0 after stop means the file was removed.
            int pid = Pid("service");
            Assert.NotEqual(0, pid);
            Run("restart");
            Assert.NotEqual(pid, Pid("service"));
            Run("stop");
            Assert.Equal(0, Pid("service"));

            // With the service already stopped, restart -t brings up only the tag service, and the
            // service pid stays 0.
            Run("restart", "-t");
            Assert.NotEqual(0, Pid("tag-service"));
            Assert.Equal(0, Pid("service"));
            Run("stop", "-r");
            Assert.Equal(0, Pid("tag-service"));
        }

        [Fact]
        public void DriverOptionSwitchesTheDriverAndPrintsAFailure()
        {
            Up();
            // Enabling a missing device installs it.
            Assert.DoesNotContain("driver failed", Run("start", "-d"));
            Assert.DoesNotContain("driver failed", Run("stop", "-d"));
            Assert.Contains("Driver is Disabled", Run("status"));
            Assert.DoesNotContain("driver failed", Run("start", "-d"));
            Assert.Contains("Driver is Enabled", Run("status"));

            // With the device gone, disabling finds it missing, which counts as enabled.
            foreach (string state in Directory.GetFiles(Path.Combine(Dir, "driver"), "*.state"))
            {
                File.Delete(state);
            }
            // The disable verb reports the missing device through the still-enabled message
            // instead of succeeding.
            Assert.Contains("Disable driver failed: Driver is still enabled.", Run("stop", "-d"));
        }

        [Fact]
        public void DevModeSetsTheServiceDevSettingsAndRejectsABadOfflineMode()
        {
            Up();
            Assert.Contains("Invalid mode: sometimes", Run("dev-mode", "-o", "sometimes"));
            // A rejected mode must write nothing, so Dev is still null in the saved config.
            Assert.Null(Config.Load().Dev);

            Assert.Contains("Setting offline-mode to offline-only...", Run("dev-mode", "-a", "http://127.0.0.1:9/v1", "-o", "offline"));
            // The value is stored as given ("offline"), even though the printed message calls it
            // offline-only.
            Assert.Equal(("http://127.0.0.1:9/v1", "offline"), (Config.Load().Dev.ServerAddress, Config.Load().Dev.Offline));
            Assert.NotEqual(0, Pid("service"));

            Run("dev-mode", "-d", "-a", "http://127.0.0.1:9/v1");
            // -d restores the defaults and overrides the -a passed with it: the test server
            // address and auto mode.
            Assert.Equal(("https://test.authnapi.vendor.example/apis/access-key-cli/v1", "auto"), (Config.Load().Dev.ServerAddress, Config.Load().Dev.Offline));
        }

        [Fact]
        public void ProxyVerbsTakeTheAcceptedCombinationsOnly()
        {
            // With no arguments, set-proxy takes the system default settings and restarts the
            // service.
            Assert.Contains("Proxy settings configured successfully.\nService restarted successfully.", Run("set-proxy"));
            Assert.Contains("Proxy source: System default proxy settings", Run("get-proxy"));

            Run("set-proxy", "-A", "127.0.0.1", "-P", "3128");
            string manual = Run("get-proxy");
            Assert.Contains("IP address and port: 127.0.0.1:3128", manual);
            Assert.DoesNotContain("Credentials", manual);

            Run("set-proxy", "-A", "127.0.0.1", "-P", "3128", "-u", "bob", "-p", "secret");
            Assert.Contains("Username: bob\n\t\tPassword: secret", Run("get-proxy"));

            foreach (string[] args in new[] { new[] { "set-proxy", "-A", "127.0.0.1" }, new[] { "set-proxy", "-u", "bob", "-p", "secret" }, new[] { "set-proxy", "-A", "127.0.0.1", "-P", "3128", "-u", "bob" } })
            {
                // Each case prints only the invalid-argument line: an address without a port,
                // credentials without an address, and a username without a password.
                Assert.Equal("Invalid argument!\n", Run(args));
            }
            // The rejected calls left the earlier credentialed settings in place.
            Assert.Contains("Username: bob", Run("get-proxy"));

            Assert.Contains("Proxy settings removed successfully.", Run("remove-proxy"));
            Assert.Contains("No proxy settings configured.", Run("get-proxy"));
        }

        [Fact]
        public void PinPolicyIsSetByAnAdministratorToAKnownPolicyOnly()
        {
            // These tests run as root, the administrator here.
            Assert.Contains("No PIN policy is set.", Run("get-pin-policy"));
            Assert.Contains("Invalid option!", Run("set-pin-policy"));
            // pin_optional is not an accepted policy name, while pin_prohibited is, and it reads
            // back as PinProhibited.
            Assert.Contains("Invalid PIN policy!", Run("set-pin-policy", "-p", "pin_optional"));
            Assert.Contains("PIN policy set successfully.", Run("set-pin-policy", "-p", "pin_prohibited"));
            Assert.Contains("The PIN Policy is: PinProhibited", Run("get-pin-policy"));
        }

        [Fact]
        public void ABadVerbPrintsTheHelp()
        {
            string help = Run("unlock");
            Assert.Contains("Copyright (c) 2022 Northwind Labs Ltd.", help);
            Assert.Contains("Try '--help' after each command for more information.", help);
        }

        public override void Dispose()
        {
            base.Dispose();
            // Runs after the base has stopped the host and the service, so a tag service left
            // running by start -r or restart -t is down for the next test.
            Run("stop", "-r");
        }
    }
}
