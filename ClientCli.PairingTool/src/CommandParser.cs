/*
 * Routes command-line verbs to handlers that manage a background service and its settings. execute
 * parses the arguments into one of eleven verb option types, and the matching WithParsed callback
 * runs that verb's handler; any parse failure goes to HandleParseError, which prints a custom help
 * screen. Configuration handlers load the saved config, change it, save it through the service's
 * GlobalConfig and then restart the service with batch scripts. Other handlers talk to the running
 * service over gRPC through ServiceManagerGrpcApi.
 */
using ClientCli.Commands;
using CommandLine;
using CommandLine.Text;
using GrpcClients;
using ServiceManagerGRPC;
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace ClientCli
{
    public class CommandParser
    {
        /// <summary>
        /// Directory of the running assembly, so the start and stop scripts are found next to the
        /// program whatever the current working directory is.
        /// </summary>
        private static readonly string PATH_TO_CURRENT_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static void execute(string[] args)
        {
            // HelpWriter is null, so the library writes no help or error text itself and all such
            // output comes from HandleParseError. With AutoHelp and AutoVersion off, help and
            // version are not built-in switches.
            var parser = new Parser(with => {
                with.HelpWriter = null;
                with.AutoHelp = false;
                with.AutoVersion = false;
            });
            // Each verb type listed here needs a matching WithParsed call below, or that verb
            // parses successfully but no handler runs.
            var result = parser.ParseArguments<StatusCommandOptions, StartCommandOptions, StopCommandOptions, RestartCommandOptions, DevelopmentCommandOptions, ReadCommandOptions, ProxySetCommandOptions, ProxyRemoveCommandOptions, ProxyGetCommandOptions, SetPinPolicyCommandOptions, GetPinPolicyCommandOptions>(args);
            // Only the callback whose type matches the parsed verb runs. WithNotParsed ignores the
            // error list and rebuilds help from the whole result.
            result
              .WithParsed<StatusCommandOptions>(RunStatusCommandOptions)
              .WithParsed<StopCommandOptions>(RunStopCommandOptions)
              .WithParsed<StartCommandOptions>(RunStartCommandOptions)
              .WithParsed<RestartCommandOptions>(RunRestartCommandOptions)
              .WithParsed<DevelopmentCommandOptions>(RunStartDevelopmentMode)
              .WithParsed<ReadCommandOptions>(RunReadCommandOptions)
              .WithParsed<ProxySetCommandOptions>(RunProxySetCommandOptions)
              .WithParsed<ProxyRemoveCommandOptions>(RunProxyRemoveCommandOptions)
              .WithParsed<ProxyGetCommandOptions>(RunProxyGetCommandOptions)
              .WithParsed<SetPinPolicyCommandOptions>(RunPinModeCommandOptions)
              .WithParsed<GetPinPolicyCommandOptions>(RunGetModeCommandOptions)
              .WithNotParsed(errs => HandleParseError(result));
        }

        /// <summary>
        /// Sets the saved PIN policy and then restarts the service, but only for a member of the
        /// Windows Administrators role. A missing -p or an unknown value returns before anything is
        /// saved or restarted. A failure while loading or saving is printed, and the restart is
        /// still attempted.
        /// </summary>
        private static void RunPinModeCommandOptions(SetPinPolicyCommandOptions pinPolicy)
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                if (pinPolicy.Policy == null)
                {
                    Console.WriteLine("Invalid option!");
                    return;
                }
                // read the file into the new config
                try
                {
                    var config = Service.Configuration.Config.Load();

                    // Matching is exact and case-sensitive: -p pin_required sets PinRequired, but
                    // -p PIN_REQUIRED falls to the default branch. Its return leaves the whole
                    // method, so no restart follows.
                    switch (pinPolicy.Policy)
                    {
                        case "pin_required":
                            config.PinPolicy = Service.Configuration.Config.PinPolicyType.PinRequired;
                            break;
                        case "pin_prohibited":
                            config.PinPolicy = Service.Configuration.Config.PinPolicyType.PinProhibited;
                            break;
                        default:
                            Console.WriteLine("Invalid PIN policy!");
                            return;
                    }

                    // The freshly loaded config, with only PinPolicy changed, replaces the
                    // service's GlobalConfig and is saved from there.
                    Service.ServiceManager.Service.GlobalConfig = config;
                    Service.ServiceManager.Service.GlobalConfig.Save();

                    Console.WriteLine("PIN policy set successfully. Try [get-pin-policy] to check the current policy.");
                }
                catch (Exception err)
                {
                    Console.WriteLine("Error in setting the policy: " + err.Message);
                }
                try
                {
                    Utils.RestartService();
                    Console.WriteLine("Service restarted successfully.");
                }
                catch (Exception err)
                {
                    Console.WriteLine(string.Format("Something went wrong while restarting the service. Error: {0}", err));
                }
            }
            else
            {
                Console.WriteLine("You do not have administrative permissions!");
            }
        }

        /// <summary>
        /// Reads the saved configuration, not the running service. When PinPolicy has a value, its
        /// enum name is printed, for example PinRequired. Nothing here catches exceptions, so a
        /// failing Load ends the command with the exception.
        /// </summary>
        private static void RunGetModeCommandOptions(GetPinPolicyCommandOptions arg)
        {
            Service.Configuration.Config config = Service.Configuration.Config.Load();
            if (!config.PinPolicy.HasValue)
            {
                Console.WriteLine("No PIN policy is set.");
                return;
            }
            Console.WriteLine(string.Format("The PIN Policy is: {0}", config.PinPolicy));
        }

        /// <summary>
        /// A System source prints only the source line. A Manual source adds host:port, and shows
        /// credentials only when both username and password are set. Any other source value prints
        /// just the braces.
        /// </summary>
        private static void RunProxyGetCommandOptions(ProxyGetCommandOptions proxy)
        {
            Service.Configuration.Config config = Service.Configuration.Config.Load();
            if (config.Proxy != null)
            {
                Console.WriteLine("Proxy configurations:\n{");
                if (config.Proxy.Source == Service.Configuration.Config.ProxySource.System)
                {
                    Console.WriteLine("\tProxy source: System default proxy settings (SYSTEM WIDE CONFIGURED PROXY SETTINGS ONLY)");
                }
                else if (config.Proxy.Source == Service.Configuration.Config.ProxySource.Manual)
                {
                    Console.WriteLine("\tSource: Mannal proxy settings");
                    Console.WriteLine("\tIP address and port: " + config.Proxy.Host + ":" + config.Proxy.Port);
                    if (config.Proxy.Username != null && config.Proxy.Password != null)
                    {
                        Console.WriteLine("\tCredentials:");
                        Console.WriteLine("\t{");
                        Console.WriteLine("\t\tUsername: " + config.Proxy.Username);
                        Console.WriteLine("\t\tPassword: " + config.Proxy.Password);
                        Console.WriteLine("\t}");
                    }
                }
                Console.WriteLine("}");
            }
            else
            {
                Console.WriteLine("No proxy settings configured.");
            }
        }

        /// <summary>
        /// Picks the proxy mode from which options are present. With none of them, the source is
        /// System and every field is null. -A together with -P gives Manual, with -u and -p both
        /// absent or both present. Any other mix, such as -A host -P 8080 -u user with no password,
        /// or -A without -P, prints "Invalid argument!" and returns from inside the try, so nothing
        /// is saved and no restart runs.
        /// </summary>
        private static void RunProxySetCommandOptions(ProxySetCommandOptions proxy)
        {
            // write the configurations in the config file
            try
            {
                var config = Service.Configuration.Config.Load();

                if (proxy.ProxyIpAddress == null && proxy.ProxyPort == null && proxy.ProxyUsername == null && proxy.ProxyPassword == null)
                {
                    config.Proxy = new Service.Configuration.Config.ProxyConfig
                    {
                        Source = Service.Configuration.Config.ProxySource.System,
                        Host = null,
                        Port = null,
                        Username = null,
                        Password = null
                    };

                    Service.ServiceManager.Service.GlobalConfig = config;
                    Service.ServiceManager.Service.GlobalConfig.Save();
                }
                else if (proxy.ProxyIpAddress != null && proxy.ProxyPort != null)
                {
                    if (proxy.ProxyUsername == null && proxy.ProxyPassword == null)
                    {
                        config.Proxy = new Service.Configuration.Config.ProxyConfig
                        {
                            Source = Service.Configuration.Config.ProxySource.Manual,
                            Host = proxy.ProxyIpAddress,
                            Port = proxy.ProxyPort,
                            Username = null,
                            Password = null
                        };

                        Service.ServiceManager.Service.GlobalConfig = config;
                        Service.ServiceManager.Service.GlobalConfig.Save();
                    }
                    else if (proxy.ProxyUsername != null && proxy.ProxyPassword != null)
                    {
                        config.Proxy = new Service.Configuration.Config.ProxyConfig
                        {
                            Source = Service.Configuration.Config.ProxySource.Manual,
                            Host = proxy.ProxyIpAddress,
                            Port = proxy.ProxyPort,
                            Username = proxy.ProxyUsername,
                            Password = proxy.ProxyPassword
                        };

                        Service.ServiceManager.Service.GlobalConfig = config;
                        Service.ServiceManager.Service.GlobalConfig.Save();
                    }
                    else
                    {
                        Console.WriteLine("Invalid argument!");
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("Invalid argument!");
                    return;
                }
                Console.WriteLine("Proxy settings configured successfully.");
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Something went wrong in configuring the proxy settings. Error: {0}", err));
            }

            // Reached after a successful save or a caught exception, but not after the
            // invalid-argument returns above.
            try
            {
                Utils.RestartService();
                Console.WriteLine("Service restarted successfully.");
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Something went wrong while restarting the service. Error: {0}", err));
            }
        }

        /// <summary>
        /// A null Proxy is what get-proxy reports as no proxy settings. The restart below runs even
        /// if loading or saving failed.
        /// </summary>
        private static void RunProxyRemoveCommandOptions(ProxyRemoveCommandOptions proxy)
        {
            try
            {
                // read the file into the new config
                var config = Service.Configuration.Config.Load();

                // remove the proxy configurations
                config.Proxy = null;
                Service.ServiceManager.Service.GlobalConfig = config;
                Service.ServiceManager.Service.GlobalConfig.Save();

                Console.WriteLine("Proxy settings removed successfully.");
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Something went wrong in removing the proxy settings. Error: {0}", err));
            }

            try
            {
                Utils.RestartService();
                Console.WriteLine("Service restarted successfully.");
            }
            catch (Exception err)
            {
                Console.WriteLine(string.Format("Something went wrong while restarting the service. Error: {0}", err));
            }
        }

        /// <summary>
        /// The prompt is printed before TagReaderApi.Read is called. On failure only the exception
        /// message is shown.
        /// </summary>
        private static void RunReadCommandOptions(ReadCommandOptions opts)
        {
            Console.WriteLine("Waiting for user to place Accesskey on the reader...");
            try
            {
                var accesskeyId = TagReaderApi.Read();
                Console.WriteLine("Read successed: " + accesskeyId);
            }
            catch (Exception error)
            {
                Console.WriteLine("Error while reading tagID: " + error.Message);
            }
        }

        /// <summary>
        /// The default address is set first, so both -d and an empty or missing -a use it. -d wins
        /// when both flags are given. The Offline option is passed on as given.
        /// </summary>
        private static void RunStartDevelopmentMode(DevelopmentCommandOptions opts)
        {
            string serverAddress = "https://idmp.example/v2";

            if (opts.Default)
            {
                serverAddress = "https://idmp.example/v2";
            }
            else if(!String.IsNullOrEmpty(opts.ServerAddress))
            {
                serverAddress = opts.ServerAddress;
            }
            // Offline is null when -o is omitted and is passed on without being checked against
            // the listed values. Neither this call nor the restart is inside a try.
            ServiceManagerGrpcApi.SetDevMode(serverAddress, opts.Offline);
            Utils.RestartService();
        }

        /// <summary>
        /// Runs the stop script and then the start script next to the program, and prints nothing
        /// on success.
        /// </summary>
        private static void RunRestartCommandOptions(RestartCommandOptions opts)
        {
            Utils.RestartService();
        }

        /// <summary>
        /// With -d only the driver is disabled through the running service, and the service itself
        /// is left running. Without -d, stop-service.bat is run and waited for. A driver failure
        /// prints the service's message; success prints nothing.
        /// </summary>
        private static void RunStopCommandOptions(StopCommandOptions opts)
        {
            if (opts.DriverStop)
            {
                if(opts.DriverStop)
                {
                    var response = ServiceManagerGrpcApi.DisableDriver();
                    if (!response.success)
                    {
                        Console.WriteLine("Disable driver failed: " + response.message);
                        return;
                    }
                }
            }
            else
            {
                // default
                Utils.StartProcess(PATH_TO_CURRENT_DIR + "/Utils/stop-service.bat");
            }
        }

        /// <summary>
        /// Mirrors the stop handler: -d enables the driver through the running service, otherwise
        /// start-service.bat is run and waited for.
        /// </summary>
        private static void RunStartCommandOptions(StartCommandOptions opts)
        {
            if (opts.DriverStart)
            {
                if(opts.DriverStart)
                {
                    var response = ServiceManagerGrpcApi.EnableDriver();
                    if (!response.success)
                    {
                        Console.WriteLine("Enable driver failed: " + response.message);
                        return;
                    }
                }
            }
            else
            {
                // default
                Utils.StartProcess(PATH_TO_CURRENT_DIR + "/Utils/start-service.bat");
            }
        }

        /// <summary>
        /// Prints the decoded heading and the entry assembly's version, then asks the service for
        /// its configuration over gRPC. A successful GetConfig call is what counts as the service
        /// running; an exception prints the stack trace and the not-running message. The second try
        /// calls GetConfig again only to report running or not running.
        /// </summary>
        private static void RunStatusCommandOptions(StatusCommandOptions opts)
        {
            Console.WriteLine(Utils.Base64ToString(Constants.LogoBase64));
            Console.WriteLine(String.Format(
                "Copyright (c) 2023 Evvovia Technologies Inc.\n" +
                "Version: {0}\n", Assembly.GetEntryAssembly().GetName().Version));

            try
            {
                ServiceManagerConfig config = ServiceManagerGrpcApi.GetConfig();
                if (config.Dev != null && config.Dev.ServerAddress != null)
                {
                    Console.WriteLine("\nCustom Endpoint Is Enabled");
                    Console.WriteLine("Server Address: " + config.Dev.ServerAddress + "\n");
                }
                
                Console.WriteLine("PairingTool Service is running.");
                
                string driverEnabled = config.IsDriverEnabled ? "Enabled" : "Disabled";
                Console.WriteLine("Driver is " + driverEnabled);

                Device device = config.PairedDevice;
                Console.WriteLine($"Paired Devices:");
                // The device is printed in its string form. String.Format turns a null device into
                // an empty string, so only the tabs appear.
                Console.WriteLine(String.Format("\t\t{0}", device));
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                Console.WriteLine("PairingTool Service is not running " + ex.Message);
            }
            try
            {
                ServiceManagerGrpcApi.GetConfig();
                Console.WriteLine("\nPairingTool Service is running.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("PairingTool Service is not running " + ex.Message);
            }
        }

        /// <summary>
        /// Builds help from the failed parse result with the same heading as status and no
        /// automatic help or version entries. The false turns off the verbs index, and lines wrap
        /// at 80 columns.
        /// </summary>
        private static void HandleParseError<T>(ParserResult<T> result)
        {
            Console.WriteLine(HelpText.AutoBuild(result,
            (HelpText h) =>
             {
                 h.AdditionalNewLineAfterOption = false;
                 h.Heading = Utils.Base64ToString(Constants.LogoBase64);
                 h.AutoHelp = false;
                 h.AutoVersion = false;
                 h.Copyright = String.Format("Copyright (c) 2022 Evvovia Technologies Inc.\n" +
                 "Version: {0}", Assembly.GetEntryAssembly().GetName().Version);
                 h.AddPostOptionsLine("Try '--help' after each command for more information.");
                 return h;
             },
            (Example e) => e,
            false, 80));
        }
    }
}
