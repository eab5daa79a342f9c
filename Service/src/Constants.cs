/*
 * Shared constants: the directory holding the running assembly, two fixed port numbers, and the
 * SecurityKeyNames values that Program and Router use to pick a key handler.
 */
using System.IO;
using System.Reflection;
using Fido.CTAP;

namespace Service
{
    public static class Constants
    {
        public static readonly string PATH_TO_CURRENT_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static class GrpcPorts
        {
            public const int AccessKey = 8339;
            public const int SmartPhone = 8338;
        }

        public enum SecurityKeyNames
        {
            SmartPhone,
            AccessKey,
            PassKey,
        }

    }

}
