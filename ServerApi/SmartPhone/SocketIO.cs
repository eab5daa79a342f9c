using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SocketIOClient.Protocol.WebSocket;

namespace ServerApi.SmartPhone
{
    /// <summary>
    /// The server's socket: "request" carries a SocketRequest to the phone, the server answers with
    /// "delivered" (the request, once the phone has it) and "response" (the phone's SocketResponse).
    /// </summary>
    public class SocketIO
    {
        public event EventHandler<SocketRequest> MessageDeliveredEventHandler;
        public event EventHandler<SocketResponse?> SocketResponseReadyEventHandler;
        private SocketIOClient.SocketIO _client;

        public SocketIO(string serverAddress, string token, IWebProxy proxy)
        {
            // The socket lives at the server's root; a path in the address would be read as a namespace.
            var uri = new Uri(new Uri(serverAddress).GetLeftPart(UriPartial.Authority));
            var options = new SocketIOClient.SocketIOOptions() { Auth = new { token }, Reconnection = false };
            _client = new SocketIOClient.SocketIO(uri, options, services =>
            {
                services.AddSingleton(new WebSocketOptions() { Proxy = proxy });
                services.AddSingleton(new HttpClient(new HttpClientHandler() { Proxy = proxy, UseProxy = proxy != null }));
            });
            _client.On("delivered", context =>
            {
                MessageDeliveredEventHandler?.Invoke(this, context.GetValue<SocketRequest>(0));
                return Task.CompletedTask;
            });
            _client.On("response", context =>
            {
                SocketResponseReadyEventHandler?.Invoke(this, context.GetValue<SocketResponse>(0));
                return Task.CompletedTask;
            });
            Task.Run(Connect);
        }

        /// <summary>
        /// Connects when not connected; a dropped connection is opened again by the next Send.
        /// </summary>
        private void Connect()
        {
            lock (_client)
            {
                if (!_client.Connected)
                {
                    _client.ConnectAsync().Wait();
                }
            }
        }

        public void Send(SocketRequest request)
        {
            Connect();
            _client.EmitAsync("request", new object[] { request }).Wait();
        }
    }
}
