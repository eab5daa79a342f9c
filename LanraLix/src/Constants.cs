/*
 * Holds the fixed strings that tie each of the two driver kinds to its .inf file, device
 * description, device root id and pair of named pipes, plus the shared batch script names and
 * folder. DriverApi picks among these by its DriverName value.
 */
using System.Runtime.CompilerServices;

namespace LanraLix
{
    public static class Constants
    {
        /// <summary>
        /// Working directory for every cmd.exe run in DriverApi; it is relative, so it resolves
        /// against the process's current directory.
        /// </summary>
        public static string DriverScriptsPath = "driver";

        public static class DriverInfoFileName
        {
            public const string PairingTool = "pairingtoolfidovhid.inf";
            public const string AccessKey = "accesskeyfidovhid.inf";
        }

        /// <summary>
        /// Any value other than PairingTool gets the AccessKey strings in DriverApi's switches.
        /// </summary>
        public enum DriverName
        {
            PairingTool = 0,
            AccessKey = 1,
        }

        public static class DriverScript
        {
            public const string EnableDriver = "enabledrv.bat";
            public const string DisableDriver = "disabledrv.bat";
        }

        public static class DriverStringName
        {
            public const string PairingTool = "PairingTool FIDO Assistant Device";
            public const string AccessKey = "AccessKey FIDO Assistant Device";
        }

        public static class DriverStringRoot
        {
            /// <summary>
            /// Device ids passed to devcon; the doubled backslash yields one, e.g.
            /// root\PairingToolFidoVhid.
            /// </summary>
            public const string PairingTool = "root\\PairingToolFidoVhid";
            public const string AccessKey = "root\\AccessKeyFidoVhid";
        }

        public static class PipeNames
        {
            public static class AccessKey
            {
                /// <summary>
                /// DriverApi reads from the Tx pipe and writes to the Rx pipe.
                /// </summary>
                public const string RxPipeName = "DaldaBexAccessKeyDriverPipeRx";
                public const string TxPipeName = "DaldaBexAccessKeyDriverPipeTx";
            }

            public static class PairingTool
            {
                public const string RxPipeName = "DaldaBexPairingToolDriverPipeRx";
                public const string TxPipeName = "DaldaBexPairingToolDriverPipeTx";
            }
        }
    }
}
