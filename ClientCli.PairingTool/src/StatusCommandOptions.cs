/*
 * Option type for the status verb, which takes no options.
 */
using CommandLine;

namespace ClientCli
{
    [Verb("status", HelpText = "Shows the status of the service.")]
    class StatusCommandOptions
    {
    }

}
