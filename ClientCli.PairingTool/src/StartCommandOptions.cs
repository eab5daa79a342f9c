/*
 * Option type for the start verb; -d enables the driver instead of starting the service.
 */
using CommandLine;

namespace ClientCli
{
    [Verb("start", HelpText = "Starts the service.")]
    class StartCommandOptions
    {

        [Option('d', "driver", Default = false, HelpText = "Starts the driver.")]
        public bool DriverStart { get; set; }
    }
}
