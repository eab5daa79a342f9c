using System;
using System.Net;
using System.Net.Http;

using Service.Configuration;

namespace ServerApi.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// System gives the system default proxy; Manual gives host:port, with credentials when a
        /// username is set.
        /// </summary>
        public static IWebProxy GetProxy(ProxyConfig proxyConfig)
        {
            if (proxyConfig.Source == Config.ProxySource.System)
            {
                return HttpClient.DefaultProxy;
            }

            WebProxy proxy = new WebProxy($"{proxyConfig.Host}:{proxyConfig.Port}");
            if (!string.IsNullOrEmpty(proxyConfig.Username))
            {
                proxy.Credentials = new NetworkCredential(proxyConfig.Username, proxyConfig.Password);
            }
            return proxy;
        }

        /// <summary>
        /// HTTP client for the server API: a null proxy config means a direct connection; the token
        /// goes in every request as a bearer token.
        /// </summary>
        public static HttpClient GetHttpClient(ProxyConfig proxyConfig, string token, TimeSpan timeout)
        {
            HttpClientHandler handler = new HttpClientHandler() { UseProxy = proxyConfig != null };
            if (proxyConfig != null)
            {
                handler.Proxy = GetProxy(proxyConfig);
            }
            HttpClient client = new HttpClient(handler) { Timeout = timeout };
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + token);
            return client;
        }
    }
}
