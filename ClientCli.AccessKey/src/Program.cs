/*
 * Holds the banner text shared by the status and help output, and the entry point, which sets the
 * gRPC port and hands the arguments to CommandParser.execute.
 */
using ClientCli;
using GrpcClients;

namespace ClientCli
{
    /// <summary>
    /// LogoBase64 is stored encoded and is turned into text by Utils.Base64ToString wherever a
    /// heading is printed.
    /// </summary>
    class Constants
    {
        // Banner
        public static string LogoBase64 = "ICBfX18gX19fXyAgICAgICAgICAgICAgICAgXyAgICAgICAgICAgICAgICAgIF8gICAgICAgICAgICAgICAgICAgICAgICAgXyAgICAgICAgICAgICAgCiB8XyBffCAgXyBcIF8gX18gX19fICAgX19ffCB8IF9fXyAgXyBfXyAgICAgIC8gXCAgIF9fXyBfX18gX19fICBfX18gX19ffCB8IF9fX19fIF8gICBfIAogIHwgfHwgfCB8IHwgJ18gYCBfIFwgLyBfIFwgfC8gXyBcfCAnXyBcICAgIC8gXyBcIC8gX18vIF9fLyBfIFwvIF9fLyBfX3wgfC8gLyBfIFwgfCB8IHwKICB8IHx8IHxffCB8IHwgfCB8IHwgfCAgX18vIHwgKF8pIHwgfCB8IHwgIC8gX19fIFwgKF98IChffCAgX18vXF9fIFxfXyBcICAgPCAgX18vIHxffCB8CiB8X19ffF9fX18vfF98IHxffCB8X3xcX19ffF98XF9fXy98X3wgfF98IC9fLyAgIFxfXF9fX1xfX19cX19ffHxfX18vX19fL198XF9cX19ffFxfXywgfAogICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICAgICB8X19fLyA=";
    }

    class Program
    {
        static void Main(string[] args)
        {
            // grpc connection default port
            ServiceManagerGrpcApi.SetPort(Service.Constants.GrpcPorts.AccessKey);
            // The port is set before parsing because the handlers make their gRPC calls through
            // ServiceManagerGrpcApi.
            CommandParser.execute(args);
        }
    }
}
