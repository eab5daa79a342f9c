using Service.Configuration;

namespace ServerApi
{
    /// <summary>
    /// Proxy settings every server call goes through; built from Config.Proxy by the callers.
    /// </summary>
    public class ProxyConfig
    {
        public Config.ProxySource Source { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
