namespace GrpcClients
{
    /// <summary>
    /// The success and message of a ServiceManager call.
    /// </summary>
    public class GRPCResponse
    {
        public bool success;
        public string message;
    }
}
