/*
 * Option type for the restart verb, which takes no options.
 */
using CommandLine;

namespace ClientCli
{
    [Verb("restart", HelpText = "Restarts the service.")]
    class RestartCommandOptions
    {
    }
}
