using System.Linq;
using Google.Protobuf.WellKnownTypes;
using Grpc.Net.Client;
using GrpcClients.TagReaderGrpc;

namespace GrpcClients
{
    /// <summary>
    /// Calls the Accesskey reader service over gRPC on the loopback. Each call throws when the
    /// reader service is not reachable or has no card to read.
    /// </summary>
    public static class TagReaderApi
    {
        public class ConnectedDevices
        {
            public string ApiName;
            public string[] Devices;
        }

        private const int Port = 8340;

        /// <summary>
        /// The id of the card placed on the reader.
        /// </summary>
        public static string Read()
        {
            using var channel = GrpcChannel.ForAddress("http://127.0.0.1:" + Port);
            return new TagReader.TagReaderClient(channel).Read(new Empty()).Id;
        }

        public static ConnectedDevices[] GetStatus()
        {
            using var channel = GrpcChannel.ForAddress("http://127.0.0.1:" + Port);
            StatusResponse rsp = new TagReader.TagReaderClient(channel).GetStatus(new Empty());
            return rsp.Apis.Select(a => new ConnectedDevices { ApiName = a.ApiName, Devices = a.Devices.ToArray() }).ToArray();
        }
    }
}
