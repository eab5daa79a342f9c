using CommandLine;

namespace ClientCli.Commands
{
    [Verb("dev-mode", HelpText = "Developer command options.")]
    class DevelopmentCommandOptions
    {
        /// <summary>
        /// Ignored when --default is also given. An empty value falls back to the built-in address.
        /// </summary>
        [Option('a', "address", Required = false, HelpText = "Development server address. (Connecting to the official server if empty)")]
        public string ServerAddress { get; set; }

        [Option('d', "default", Required = false, HelpText = "Default development environment.")]
        public bool Default { get; set; }

        /// <summary>
        /// Passed on to the service by the dev-mode handler along with the server address.
        /// </summary>
        [Option('o', "offline", Required = false, HelpText = "Offline mode ['auto', 'offline', 'online'].")]
        public string Offline { get; set; }
    }
}
