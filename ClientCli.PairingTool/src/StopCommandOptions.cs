/*
 * Option type for the stop verb; -d disables the driver instead of stopping the service.
 */
using CommandLine;

namespace ClientCli
{
    [Verb("stop", HelpText = "Stops the service.")]
    class StopCommandOptions
    {

        [Option('d', "driver", Default = false, HelpText = "Stops the driver.")]
        public bool DriverStop { get; set; }
    }
}
