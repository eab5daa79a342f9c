// Stand-in for the Accesskey reader service. It serves the TagReader gRPC calls on 127.0.0.1:<port> (first
// argument, default 8340) with one reader API and one reader. The card on the reader is the one the person
// running it places: "--card <id>" at start, then each line typed on standard input replaces it and an
// empty line removes it. Read with no card placed fails with a gRPC error.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using GrpcClients.TagReaderGrpc;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TagReaderStub
{
    public class ReaderService : TagReader.TagReaderBase
    {
        public static volatile string PlacedCard;

        public override Task<ReadResponse> Read(Empty request, ServerCallContext context)
        {
            string card = PlacedCard;
            if (string.IsNullOrEmpty(card))
            {
                throw new RpcException(new Status(StatusCode.NotFound, "No card on the reader."));
            }
            return Task.FromResult(new ReadResponse { Id = card });
        }

        public override Task<StatusResponse> GetStatus(Empty request, ServerCallContext context)
        {
            var response = new StatusResponse();
            response.Apis.Add(new ReaderApi { ApiName = "PCSC", Devices = { "Stand-in Reader 0" } });
            return Task.FromResult(response);
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            int port = 8340;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--card" && i + 1 < args.Length)
                {
                    ReaderService.PlacedCard = args[++i];
                }
                else
                {
                    port = int.Parse(args[i]);
                }
            }

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.Protocols = HttpProtocols.Http2));
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddGrpc();
            var app = builder.Build();
            app.MapGrpcService<ReaderService>();
            app.Start();
            Console.WriteLine($"Reader on 127.0.0.1:{port}. Card placed: {ReaderService.PlacedCard ?? "none"}. Type a card id to place it, an empty line to remove it.");

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    ReaderService.PlacedCard = line.Trim().Length == 0 ? null : line.Trim();
                    Console.WriteLine("Card placed: " + (ReaderService.PlacedCard ?? "none"));
                }
            }) { IsBackground = true }.Start();
            app.WaitForShutdown();
        }
    }
}
