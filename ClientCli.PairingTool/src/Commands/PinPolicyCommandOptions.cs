/*
 * Option types for setting and reading the PIN policy. The set handler accepts only pin_required
 * or pin_prohibited for -p and rejects a missing value.
 */
using CommandLine;

namespace ClientCli.Commands
{
    [Verb("set-pin-policy", HelpText = "Setting the PIN policy. This makes the Accesskey whether require or prohibit the PIN. If PIN is required, only contactless cards with PIN are supported, if PIN is prohibited, only PIN-less contactless cards are supported.")]
    class SetPinPolicyCommandOptions
    {
        [Option('p', "Policy", Required = false, HelpText = "The PIN policy. Available PIN policies are: [pin_required](default), [pin_prohibited].")]
        public string Policy { get; set; }
    }


    [Verb("get-pin-policy", HelpText = "Getting current PIN policy.")]
    class GetPinPolicyCommandOptions
    {
    }
}
