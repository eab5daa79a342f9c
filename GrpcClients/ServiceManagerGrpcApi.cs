/*
 * Wraps each ServiceManager gRPC call in a new loopback channel, which Open creates and the using
 * declaration disposes when the call returns. Replies become a ServiceManagerConfig or a
 * GRPCResponse. The port is static state shared by every call, so SetPort must run before the
 * calls meant for another port. Each call blocks until the service answers.
 */
using Grpc.Net.Client;
using ServiceManagerGRPC;

namespace GrpcClients
{
    /// <summary>
    /// Calls the service's ServiceManager over gRPC on the loopback. Each call throws when the
    /// service is not reachable.
    /// </summary>
    public static class ServiceManagerGrpcApi
    {
        // PairingTool service port; the AccessKey CLI sets its own.
        private static int s_port = 8338;

        public static void SetPort(int port)
        {
            // Takes effect at the next Open; no channel stays open between calls.
            s_port = port;
        }

        public static ServiceManagerConfig GetConfig()
        {
            using var channel = Open(out var client);
            ConfigResponse rsp = client.GetConfig(new EmptyRequest());
            // The message-typed fields such as PairedDevice and Dev are copied as references to
            // the reply's objects, not cloned.
            return new ServiceManagerConfig
            {
                Token = rsp.Token,
                AppID = rsp.AppID,
                PairedDevice = rsp.PairedDevice,
                OBR = rsp.OBR,
                IsDriverEnabled = rsp.IsDriverEnabled,
                Dev = rsp.Dev
            };
        }

        public static GRPCResponse SetDevMode(string serverAddress, string offlineMode = null)
        {
            using var channel = Open(out var client);
            // Null arguments become empty strings, because generated protobuf string setters throw
            // on null; leaving out the offline mode therefore sends an empty value.
            var rsp = client.SetDevMode(new DevModeRequest { ServerAddress = serverAddress ?? "", Offline = offlineMode ?? "" });
            // A false success is only reported here, with the service's message, and does not
            // throw.
            return new GRPCResponse { success = rsp.Success, message = rsp.Message };
        }

        public static GRPCResponse DisableDriver()
        {
            using var channel = Open(out var client);
            var rsp = client.DisableDriver(new EmptyRequest());
            return new GRPCResponse { success = rsp.Success, message = rsp.Message };
        }

        public static GRPCResponse EnableDriver()
        {
            using var channel = Open(out var client);
            var rsp = client.EnableDriver(new EmptyRequest());
            return new GRPCResponse { success = rsp.Success, message = rsp.Message };
        }

        public static GRPCResponse EnableOBR(string accessToken, string username)
        {
            using var channel = Open(out var client);
            var rsp = client.EnableOBR(new EnableOBRRequest { AccessToken = accessToken, Username = username });
            return new GRPCResponse { success = rsp.Success, message = rsp.Message };
        }

        public static GRPCResponse DisableOBR()
        {
            using var channel = Open(out var client);
            var rsp = client.DisableOBR(new EmptyRequest());
            return new GRPCResponse { success = rsp.Success, message = rsp.Message };
        }

        public static GRPCResponse UpdateDeviceInfo(Device device)
        {
            using var channel = Open(out var client);
            // The Device message is sent itself as the request.
            var rsp = client.UpdateDeviceInfo(device);
            return new GRPCResponse { success = rsp.Success, message = rsp.Message };
        }

        private static GrpcChannel Open(out ServiceManager.ServiceManagerClient client)
        {
            var channel = GrpcChannel.ForAddress("http://127.0.0.1:" + s_port);
            client = new ServiceManager.ServiceManagerClient(channel);
            return channel;
        }
    }
}
