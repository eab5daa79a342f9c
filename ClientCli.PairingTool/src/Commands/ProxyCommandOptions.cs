/*
 * Option types for the three proxy verbs. All four set-proxy options are optional strings. The set
 * handler uses the ones present to choose the system proxy settings or a manual host and port,
 * with or without credentials.
 */
using CommandLine;

namespace ClientCli.Commands
{
    [Verb("set-proxy", HelpText = "Setting proxy configurations.")]
    class ProxySetCommandOptions
    {
        [Option('A', "Address", Required = false, HelpText = "Proxy IP address. (Skipping this option along with the others, makes the AccessKey use the system default proxy settings. Note that it only can use system wide configured proxy settings in this case!)")]
        public string ProxyIpAddress { get; set; }

        /// <summary>
        /// Kept as a string and stored without being parsed as a number.
        /// </summary>
        [Option('P', "Port", Required = false, HelpText = "Proxy port number.")]
        public string ProxyPort { get; set; }

        [Option('u', "Username", Required = false, HelpText = "Proxy username. (If proxy has credentials)")]
        public string ProxyUsername { get; set; }

        [Option('p', "Password", Required = false, HelpText = "Proxy password. (If proxy has credentials)")]
        public string ProxyPassword { get; set; }
    }


    [Verb("remove-proxy", HelpText = "Removing proxy configurations.")]
    class ProxyRemoveCommandOptions
    {
    }

    [Verb("get-proxy", HelpText = "Getting current proxy configurations.")]
    class ProxyGetCommandOptions
    {
    }
}
