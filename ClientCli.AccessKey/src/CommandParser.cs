/*
 * Parses a verb-style command line with the CommandLine library into one options object and
 * dispatches it to a matching handler that talks to the local AccessKey service. Handlers for PIN
 * policy and proxy settings load the config file, edit it, store it as
 * Service.ServiceManager.Service.GlobalConfig, save it and then restart the service. Start, stop
 * and restart either run batch scripts found beside the executable or call Utils. Driver
 * switching, dev mode and status go through ServiceManagerGrpcApi, and card reading and reader
 * status go through TagReaderApi. Every parse failure, including a bare --help, ends in
 * HandleParseError, which prints the only help text.
 */
using ClientCli.Commands;
using CommandLine;
using CommandLine.Text;
using GrpcClients;
using Service.Configuration;
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace ClientCli
{
    /* OPTIONS HANDLER */
    [Verb("start", false, HelpText = "Starts the service.")]
    class StartCommandOptions
    {
        /// <summary>
        /// The -r and -d flags can be combined. With neither flag, RunStartCommandOptions runs the
        /// start script for the whole service instead.
        /// </summary>
        [Option('r', "reader-service", Default = false, HelpText = "Starts the Accesskey reader service.")]
        public bool AccessKeyServiceStart { get; set; }

        [Option('d', "driver", Default = false, HelpText = "Starts the driver.")]
        public bool DriverStart { get; set; }
    }

    [Verb("stop", false, HelpText = "Stops the service.")]
    class StopCommandOptions
    {
        /// <summary>
        /// As with start, -r and -d can be combined, and giving neither flag stops the whole
        /// service through its script.
        /// </summary>
        [Option('r', "reader-service", Default = false, HelpText = "Stops the Accesskey reader service.")]
        public bool AccessKeyServiceStop { get; set; }

        [Option('d', "driver", Default = false, HelpText = "Stops the driver.")]
        public bool DriverStop { get; set; }
    }

    [Verb("restart", false, HelpText = "Restarts the service.")]
    class RestartCommandOptions
    {
        /// <summary>
        /// With -t only the tag service is restarted. Without it the whole service restarts.
        /// </summary>
        [Option('t', "tag-service", Default = false)]
        public bool TagServiceRestart { get; set; }
    }

    [Verb("status", false, HelpText = "Shows the status of the service.")]
    class StatusCommandOptions
    {
    }

    namespace Commands
    {
        /// <summary>
        /// RunStartDevelopmentMode reads these options and sends the chosen address and offline
        /// mode to the service with SetDevMode.
        /// </summary>
        [Verb("dev-mode", false, HelpText = "Developer command options.")]
        class DevelopmentCommandOptions
        {
            /// <summary>
            /// An empty or missing value keeps the built-in address. When both are given, -d
            /// overrides this option.
            /// </summary>
            [Option('a', "address", HelpText = "Development server address. (Connecting to the official server if empty)")]
            public string ServerAddress { get; set; }

            [Option('d', "default", HelpText = "Default development environment.")]
            public bool Default { get; set; }

            /// <summary>
            /// Only the three listed strings are accepted, matched exactly. Any other value stops
            /// the command before anything is sent, and leaving the option out means auto.
            /// </summary>
            [Option('o', "offline", HelpText = "Offline mode ['auto', 'offline', 'online'].")]
            public string Offline { get; set; }
        }

        [Verb("set-pin-policy", false, HelpText = "Setting the PIN policy. This makes the Accesskey whether require or prohibit the PIN. If PIN is required, only contactless cards with PIN are supported, if PIN is prohibited, only PIN-less contactless cards are supported.")]
        class SetPinPolicyCommandOptions
        {
            /// <summary>
            /// The value is matched case-sensitively against the two listed strings. Leaving the
            /// option out makes the handler print an error and change nothing.
            /// </summary>
            [Option('p', "Policy", HelpText = "The PIN policy. Available PIN policies are: [pin_required](default), [pin_prohibited].")]
            public string Policy { get; set; }
        }

        [Verb("get-pin-policy", false, HelpText = "Getting current PIN policy.")]
        class GetPinPolicyCommandOptions
        {
        }

        [Verb("set-proxy", false, HelpText = "Setting proxy configurations.")]
        class ProxySetCommandOptions
        {
            /// <summary>
            /// Leaving out all four options selects the system proxy. Address and port must be
            /// given together, and credentials are accepted only along with both of them.
            /// </summary>
            [Option('A', "Address", HelpText = "Proxy IP address. (Skipping this option along with the others, makes the AccessKey use the system default proxy settings. Note that it only can use system wide configured proxy settings in this case!)")]
            public string ProxyIpAddress { get; set; }

            /// <summary>
            /// The port is kept as a string and stored exactly as typed.
            /// </summary>
            [Option('P', "Port", HelpText = "Proxy port number.")]
            public string ProxyPort { get; set; }

            [Option('u', "Username", HelpText = "Proxy username. (If proxy has credentials)")]
            public string ProxyUsername { get; set; }

            /// <summary>
            /// The lower-case -p for the password differs from -P, the port, only by case.
            /// </summary>
            [Option('p', "Password", HelpText = "Proxy password. (If proxy has credentials)")]
            public string ProxyPassword { get; set; }
        }

        [Verb("remove-proxy", false, HelpText = "Removing proxy configurations.")]
        class ProxyRemoveCommandOptions
        {
        }

        [Verb("get-proxy", false, HelpText = "Getting current proxy configurations.")]
        class ProxyGetCommandOptions
        {
        }

        [Verb("read", false, HelpText = "Read the Accesskey ID using the first connected device.")]
        class ReadCommandOptions
        {
        }
    }

    public class CommandParser
    {
        /// <summary>
        /// The stop and start scripts under Utils are resolved against the folder of the executing
        /// assembly, so they are found whatever the working directory is.
        /// </summary>
        private static readonly string PATH_TO_CURRENT_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// With the help writer removed and auto help and version turned off, the parser prints
        /// nothing itself. --help, --version, unknown verbs and bad options all come back as
        /// errors.
        /// </summary>
        public static void execute(string[] args)
        {
            // arg context parser
            var parser = new Parser(with => {
                with.HelpWriter = null;
                with.AutoHelp = false;
                with.AutoVersion = false;
            });

            // No verb is marked as the default, so an empty argument list is a parse error and
            // prints the help text.
            ParserResult<object> result = parser.ParseArguments<
                StatusCommandOptions,
                StartCommandOptions,
                StopCommandOptions,
                RestartCommandOptions,
                DevelopmentCommandOptions,
                ReadCommandOptions,
                ProxySetCommandOptions,
                ProxyRemoveCommandOptions,
                ProxyGetCommandOptions,
                SetPinPolicyCommandOptions,
                GetPinPolicyCommandOptions
            >(args);

            // Each WithParsed checks the runtime type of the parsed object and runs only on a
            // match, so at most one handler runs per invocation.
            result.WithParsed<StatusCommandOptions>(RunStatusCommandOptions)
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
                .WithNotParsed(errs => HandleParseError(result))
            ;
        }

        /// <summary>
        /// This needs an elevated process. A run without administrator rights only prints a message
        /// and touches neither the config nor the service.
        /// </summary>
        private static void RunPinModeCommandOptions(SetPinPolicyCommandOptions pinPolicy)
        {
            if(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Without -p the policy is null, and the method returns before it loads the config
                // or restarts the service.
                if (pinPolicy.Policy == null)
                {
                    Console.WriteLine("Invalid option!");
                    return;
                }

                try
                {
                    Config config = Config.Load();

                    // The match is exact. For example, "PIN_REQUIRED" falls through to default and
                    // returns before both the save and the restart.
                    switch (pinPolicy.Policy)
                    {
                        case "pin_required":
                            config.PinPolicy = Config.PinPolicyType.PinRequired;
                            break;
                        case "pin_prohibited":
                            config.PinPolicy = Config.PinPolicyType.PinProhibited;
                            break;
                        default:
                            Console.WriteLine("Invalid PIN policy!");
                            return;
                    }

                    // The edited config replaces the shared GlobalConfig before Save is called, so
                    // the file written is the one just changed.
                    Service.ServiceManager.Service.GlobalConfig = config;
                    Service.ServiceManager.Service.GlobalConfig.Save();

                    Console.WriteLine("PIN policy set successfully. Try [get-pin-policy] to check the current policy.");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Error in setting the policy: {e.Message}");
                }

                // This block runs whenever the first block ends without returning, including after
                // a load or save exception. In that case the service restarts on an unchanged
                // config.
                try
                {
                    // restarting the service
                    Utils.RestartService();
                    Console.WriteLine($"Service restarted successfully.");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
                }
            }
            else
            {
                Console.WriteLine("You do not have administrative permissions!");
            }
        }

        /// <summary>
        /// Only the config file is read, with no gRPC call, so the saved policy is shown even while
        /// the service is down. Load is outside any try, so its exceptions leave execute.
        /// </summary>
        private static void RunGetModeCommandOptions(GetPinPolicyCommandOptions arg)
        {
            Config config = Config.Load();

            // A null value means no policy was ever saved. Otherwise the policy's string form is
            // printed.
            if (config.PinPolicy == null)
            {
                Console.WriteLine("No PIN policy is set.");
                return;
            }

            Console.WriteLine($"The PIN Policy is: {config.PinPolicy}");
        }

        /// <summary>
        /// Only the saved file is read. A null Proxy means nothing was set or remove-proxy ran.
        /// Set-proxy with no options instead stores a System source.
        /// </summary>
        private static void RunProxyGetCommandOptions(ProxyGetCommandOptions proxy)
        {
            Config config = Config.Load();

            if (config.Proxy != null)
            {
                Console.WriteLine("Proxy configurations:\n{");

                if (config.Proxy.Source == Config.ProxySource.System)
                {
                    Console.WriteLine("\tProxy source: System default proxy settings (SYSTEM WIDE CONFIGURED PROXY SETTINGS ONLY)");

                } else if (config.Proxy.Source == Config.ProxySource.Manual)
                {
                    Console.WriteLine($"\tSource: Mannal proxy settings");
                    Console.WriteLine("\tIP address and port: " + config.Proxy.Host + ":" + config.Proxy.Port);
                    
                    // Credentials are printed only when both are stored, and set-proxy writes both
                    // or neither.
                    if(config.Proxy.Username != null && config.Proxy.Password != null)
                    {
                        Console.WriteLine("\tCredentials:");
                        Console.WriteLine("\t{");
                        Console.WriteLine("\t\tUsername: " + config.Proxy.Username);
                        Console.WriteLine("\t\tPassword: " + config.Proxy.Password);
                        Console.WriteLine("\t}");
                    }

                }

                Console.WriteLine("}");
            } else { Console.WriteLine("No proxy settings configured."); }
        }

        /// <summary>
        /// Worked case: -A and -P together with only -u match neither inner branch, so the method
        /// prints the invalid message and returns before saving or restarting.
        /// </summary>
        private static void RunProxySetCommandOptions(ProxySetCommandOptions proxy)
        {
            try
            {
                Config config = Config.Load();

                // All four options being null is the system-proxy case. This differs from
                // remove-proxy, which leaves Proxy null.
                if (proxy.ProxyIpAddress == null && proxy.ProxyPort == null && proxy.ProxyUsername == null && proxy.ProxyPassword == null)
                {
                    // system default proxy settings
                    config.Proxy = new Config.ProxyConfig
                    {
                        Source = Config.ProxySource.System,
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
                    // manual proxy settings and no credentials
                    if (proxy.ProxyUsername == null && proxy.ProxyPassword == null)
                    {
                        // Each accepted shape builds a new ProxyConfig, so no field of an earlier
                        // proxy carries over into the new one.
                        config.Proxy = new Config.ProxyConfig
                        {
                            Source = Config.ProxySource.Manual,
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
                        config.Proxy = new Config.ProxyConfig
                        {
                            Source = Config.ProxySource.Manual,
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
                    // This is reached when address or port is missing while another option is set,
                    // for example only -P. Returning here also skips the restart.
                    Console.WriteLine("Invalid argument!");
                    return;
                }


                Console.WriteLine($"Proxy settings configured successfully.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong in configuring the proxy settings. Error: {e}");
            }

            // The restart runs after success or after an exception caught above. Only the two
            // invalid-argument returns skip it.
            try
            {
                // restarting the service
                Utils.RestartService();
                Console.WriteLine($"Service restarted successfully.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
            }
        }

        /// <summary>
        /// No options are checked here. The proxy is cleared and the service restarts even if the
        /// save threw.
        /// </summary>
        private static void RunProxyRemoveCommandOptions(ProxyRemoveCommandOptions proxy)
        {
            try
            {
                Config config = Config.Load();
                // Setting Proxy to null rather than to a System source makes get-proxy report that
                // no settings are configured.
                config.Proxy = null;

                Service.ServiceManager.Service.GlobalConfig = config;
                Service.ServiceManager.Service.GlobalConfig.Save();

                Console.WriteLine($"Proxy settings removed successfully.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong in removing the proxy settings. Error: {e}");
            }

            try
            {
                // restarting the service
                Utils.RestartService();
                Console.WriteLine($"Service restarted successfully.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Something went wrong while restarting the service. Error: {e}");
            }
        }

        /// <summary>
        /// TagReaderApi.Read waits for a key to be presented. Any exception it throws is caught,
        /// and only its message is printed.
        /// </summary>
        private static void RunReadCommandOptions(ReadCommandOptions opts)
        {
            Console.WriteLine("Waiting for user to place Accesskey on the reader...");
            try
            {
                string uid = TagReaderApi.Read();
                Console.WriteLine("Read successed: " + uid);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while reading tagID: " + e.Message);
            }
        }

        /// <summary>
        /// The address and offline mode are resolved first, then sent with SetDevMode, and then the
        /// service is restarted. Neither call is inside a try, so their exceptions leave execute.
        /// </summary>
        private static void RunStartDevelopmentMode(DevelopmentCommandOptions opts)
        {
            // mode
            string offlineMode = "auto";

            // server address
            string serverAddress = "https://authnapi.vendor.example/apis/access-key-cli/v1";

            // -d takes precedence: given both -d and -a, the built-in test address is used and the
            // -a value is ignored.
            if (opts.Default)
            {
                serverAddress = "https://test.authnapi.vendor.example/apis/access-key-cli/v1";
            }
            else if (!string.IsNullOrEmpty(opts.ServerAddress))
            {
                serverAddress = opts.ServerAddress;
            }

            // A missing or empty -o keeps auto. A value other than the three names returns before
            // SetDevMode, so nothing is sent and no restart happens.
            if (!string.IsNullOrEmpty(opts.Offline))
            {
                if (opts.Offline == "auto")
                {
                    Console.WriteLine("Setting offline-mode to auto...");
                }
                else if (opts.Offline == "offline")
                {
                    Console.WriteLine("Setting offline-mode to offline-only...");
                }
                else if (opts.Offline == "online")
                {
                    Console.WriteLine("Setting offline-mode to online-only");
                }
                else
                {
                    Console.WriteLine("Invalid mode: " + opts.Offline);
                    return;
                }

                offlineMode = opts.Offline;
            }

            ServiceManagerGrpcApi.SetDevMode(serverAddress, offlineMode);

            Utils.RestartService();
        }

        private static void RunRestartCommandOptions(RestartCommandOptions opts)
        {
            // With -t only the tag service restarts, and the return skips the full restart.
            if (opts.TagServiceRestart)
            {
                Utils.RestartTagService();
                return;
            }
            else
            {
                Utils.RestartService();
            }
        }

        private static void RunStopCommandOptions(StopCommandOptions opts)
        {
            // -r and -d can both run in one call, the script first and the driver call second. A
            // failed driver response prints its message and ends the command.
            if (opts.AccessKeyServiceStop || opts.DriverStop)
            {
                if (opts.AccessKeyServiceStop)
                {
                    Utils.StartProcess(PATH_TO_CURRENT_DIR + @"/Utils/stop-tag-service.bat");
                }
                if (opts.DriverStop)
                {
                    // The driver is switched by a gRPC call, and its outcome is checked through
                    // rsp.success and rsp.message.
                    GRPCResponse rsp = ServiceManagerGrpcApi.DisableDriver();
                    if (!rsp.success)
                    {
                        Console.WriteLine("Disable driver failed: " + rsp.message);
                        return;
                    }
                }
            }
            else
            {
                // With no flag the whole service is stopped by the script that sits next to the
                // executable.
                Utils.StartProcess(PATH_TO_CURRENT_DIR + @"/Utils/stop-service.bat");
            }
        }

        private static void RunStartCommandOptions(StartCommandOptions opts)
        {
            // This mirrors stop. The reader script and the driver call can both run, and giving no
            // flag runs the full start script.
            if (opts.AccessKeyServiceStart || opts.DriverStart)
            {
                if (opts.AccessKeyServiceStart)
                {
                    Utils.StartProcess(PATH_TO_CURRENT_DIR + @"/Utils/start-tag-service.bat");
                }
                if (opts.DriverStart)
                {
                    GRPCResponse rsp = ServiceManagerGrpcApi.EnableDriver();
                    if (!rsp.success)
                    {
                        Console.WriteLine("Enable driver failed: " + rsp.message);
                        return;
                    }
                }
            }
            else
            {
                Utils.StartProcess(PATH_TO_CURRENT_DIR + @"/Utils/start-service.bat");
            }
        }

        /// <summary>
        /// The two checks are independent. A failed call to the service does not skip the reader
        /// check, and each failure prints its exception message.
        /// </summary>
        private static void RunStatusCommandOptions(StatusCommandOptions opts)
        {
            Console.WriteLine(Utils.Base64ToString(Constants.LogoBase64));
            Console.WriteLine($"Copyright (c) 2022 Northwind Labs Ltd.\nVersion: {Assembly.GetEntryAssembly().GetName().Version}\n");

            try
            {
                // A GetConfig call that returns counts as the service running. Any exception is
                // reported as not running.
                ServiceManagerConfig config = ServiceManagerGrpcApi.GetConfig();
                Console.WriteLine("Accesskey Service is running.");
                string driverState = config.IsDriverEnabled ? "Enabled" : "Disabled";
                Console.WriteLine("Driver is " + driverState);
            }
            catch (Exception e)
            {
                Console.WriteLine("Accesskey Service is not running " + e.Message);
            }

            try
            {
                TagReaderApi.ConnectedDevices[] devices = TagReaderApi.GetStatus();

                Console.WriteLine("\nAccesskey-reader Service is running.");

                // Each API name gets a leading space, so names A and B print as "[ A B ]", and an
                // empty device array prints "[ ]".
                string supportedApis = "";
                foreach (var device in devices)
                {
                    supportedApis += " " + device.ApiName;
                }
                Console.WriteLine("Supported reader Apis: [" + supportedApis + " ]");

                Console.WriteLine("Connected Devices:");
                // Devices are printed grouped by API, in array order, tab-indented and with no API
                // label.
                foreach (var device in devices)
                {
                    foreach (var d in device.Devices)
                    {
                        Console.WriteLine("\t\t" + d);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Accesskey-reader Service is not running " + e.Message);
            }
        }

        /// <summary>
        /// AutoBuild gets the failed result, so the text follows from the errors the parser
        /// recorded. The heading reuses the status banner, and the final 80 is the display width.
        /// </summary>
        private static void HandleParseError<T>(ParserResult<T> result)
        {
            var helpText = CommandLine.Text.HelpText.AutoBuild(result, h =>
            {
                h.AdditionalNewLineAfterOption = false;
                h.Heading = Utils.Base64ToString(Constants.LogoBase64);
                // Help and version entries are left out of the generated text, to match the parser
                // settings in execute.
                h.AutoHelp = false;
                h.AutoVersion = false;
                h.Copyright = $"Copyright (c) 2022 Northwind Labs Ltd.\nVersion: {Assembly.GetEntryAssembly().GetName().Version}";
                h.AddPostOptionsLine("Try '--help' after each command for more information.");
                return h;
            }, e => e, false, 80);

            Console.WriteLine(helpText);
        }
    }
}
