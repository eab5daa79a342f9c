/*
 * Option type for the read verb, which takes no options.
 */
using CommandLine;

namespace ClientCli.Commands
{
    [Verb("read", HelpText = "Read the Accesskey ID using the first connected device.")]
    class ReadCommandOptions
    {
    }
}
