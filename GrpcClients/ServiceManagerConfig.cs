using ServiceManagerGRPC;

namespace GrpcClients
{
    /// <summary>
    /// The service's config as GetConfig returns it. A record, so == and != compare contents.
    /// </summary>
    public record ServiceManagerConfig
    {
        public string Token { get; set; }
        public string AppID { get; set; }
        public Device PairedDevice { get; set; }
        public OBRData OBR { get; set; }
        public bool IsDriverEnabled { get; set; }
        public DevSettings Dev { get; set; }
    }
}
