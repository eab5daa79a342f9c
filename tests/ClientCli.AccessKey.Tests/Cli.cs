using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Service.Configuration;
using Service.ServiceManager;
using Xunit;
using static Service.Constants;
using ServiceMain = Service.ServiceManager.Service;

namespace ClientCli.Tests
{
    /// <summary>
    /// Runs the CLI as Main does, from the output folder as its install folder (Utils/ scripts, driver/ stand-in),
    /// and reads what it prints. Each test starts from an empty config and ends with the scripts' service stopped.
    /// </summary>
    public abstract class Cli : IDisposable
    {
        protected static readonly string Dir = AppContext.BaseDirectory;
        private WebApplication _app;

        static Cli()
        {
            // The driver calls run "cmd.exe" from driver/, which the stand-in provides.
            LanraLix.Constants.DriverScriptsPath = Path.Combine(Dir, "driver");
            Environment.SetEnvironmentVariable("PATH", LanraLix.Constants.DriverScriptsPath + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The services that the scripts start ping this machine, not the address the code names.
            Environment.SetEnvironmentVariable("DALDABEX_PING_DESTINATION", "127.0.0.1");
        }

        protected Cli()
        {
            new Config().Save();
        }

        protected static string Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                CommandParser.execute(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// The service's gRPC calls, served in-process on the edition's port.
        /// </summary>
        protected void Up(SecurityKeyNames name, int port)
        {
            ServiceMain.Init(name);
            ServiceMain.GlobalConfig = Config.Load();
            _app = ServiceManagerGrpcService.Host(port);
        }

        /// <summary>
        /// The pid that a start script wrote, or 0 when there is no pid file.
        /// </summary>
        protected static int Pid(string name)
        {
            string file = Path.Combine(Dir, "Utils", name + ".pid");
            return File.Exists(file) ? int.Parse(File.ReadAllText(file)) : 0;
        }

        /// <summary>
        /// The reader-service stand-in on the port, with card 04A1B2C3D4 placed, as a person starts it.
        /// </summary>
        protected static Process Reader(int port)
        {
            return Process.Start(new ProcessStartInfo("dotnet", $"{Path.Combine(Dir, "TagReader.dll")} {port} --card 04A1B2C3D4") { RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        protected static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Both editions read the card the same way; each runs this through its own CommandParser.
        /// </summary>
        [Fact]
        public void ReadPrintsThePlacedCardOrTheError()
        {
            Assert.Contains("Error while reading tagID: ", Run("read"));

            using Process reader = Reader(8340);
            try
            {
                WaitFor(() => Run("read").Contains("Read successed: 04A1B2C3D4"));
            }
            finally
            {
                reader.Kill();
            }
        }

        public virtual void Dispose()
        {
            _app?.StopAsync().Wait();
            Run("stop");
        }
    }
}
