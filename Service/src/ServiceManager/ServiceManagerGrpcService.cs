/*
 * Serves the gRPC calls that read and change the running service's state. Host starts a Kestrel
 * server on loopback and returns once it is running, so Service.Start can go on to its driver
 * loop. Each call runs one change through ChangeDriver or ChangeConfig. These turn the outcome or
 * any exception into a success flag and message rather than a gRPC error. Config changes edit the
 * shared Service.GlobalConfig in place and then save it. GetConfig reads that same object, so it
 * reflects changes as soon as they are applied.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Logger;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Service.Configuration;
using ServiceManagerGRPC;

namespace Service.ServiceManager
{
    /// <summary>
    /// The ServiceManager gRPC calls of the CLIs and IxteVio: driver state through Service.Driver,
    /// settings through Service.GlobalConfig, each settings change saved to config.xml.
    /// </summary>
    public class ServiceManagerGrpcService : ServiceManagerGRPC.ServiceManager.ServiceManagerBase
    {
        /// <summary>
        /// Starts the gRPC server on 127.0.0.1:port (HTTP/2 without TLS) and returns it running.
        /// </summary>
        public static WebApplication Host(int port)
        {
            var builder = WebApplication.CreateBuilder();
            // Only loopback on the given port is bound, and only HTTP/2. gRPC needs HTTP/2, and
            // without TLS there is no protocol negotiation to fall back on.
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.Protocols = HttpProtocols.Http2));
            // Raising the floor to Warning keeps Kestrel's routine per-request information lines
            // out of the log.
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            // Registering ProcessLifetime replaces the default console lifetime; see that class.
            builder.Services.AddSingleton<IHostLifetime, ProcessLifetime>();
            builder.Services.AddGrpc();
            var app = builder.Build();
            app.MapGrpcService<ServiceManagerGrpcService>();
            // StartAsync is waited on rather than Run, because Run would block here for the life
            // of the host.
            app.StartAsync().Wait();
            Log.Info($"[ServiceManagerGrpcService] Listening on 127.0.0.1:{port}");
            return app;
        }

        public override Task<DriverStatusResponse> DisableDriver(EmptyRequest request, ServerCallContext context)
        {
            // Disable reports success as a bool. A false return becomes an unsuccessful response
            // with the "still enabled" message instead of an error.
            return Task.FromResult(ChangeDriver(Service.Driver.Disable, "Driver disabled.", "Driver is still enabled."));
        }

        public override Task<DriverStatusResponse> EnableDriver(EmptyRequest request, ServerCallContext context)
        {
            return Task.FromResult(ChangeDriver(Service.Driver.Enable, "Driver enabled.", "Driver is still disabled."));
        }

        public override Task<UpdateDeviceInfoResponse> UpdateDeviceInfo(Device request, ServerCallContext context)
        {
            // DateTime.Parse runs inside the object initializer, before the assignment. A PairedAt
            // it cannot parse therefore throws with the old device still set and nothing saved,
            // and the caller gets the parse error message.
            var (success, message) = ChangeConfig(() => Service.GlobalConfig.PairedDevice = new Config.Device
            {
                DeviceID = request.DeviceID,
                Model = request.Model,
                Name = request.Name,
                PairedAt = DateTime.Parse(request.PairedAt)
            }, "Device info updated.");
            return Task.FromResult(new UpdateDeviceInfoResponse { Success = success, Message = message });
        }

        public override Task<ConfigResponse> GetConfig(EmptyRequest request, ServerCallContext context)
        {
            Config config = Service.GlobalConfig;
            // Null strings become "" because protobuf string fields refuse null. Optional sections
            // are sent only when the config has them.
            var response = new ConfigResponse
            {
                Token = config.Token ?? "",
                AppID = config.AppID ?? "",
                IsDriverEnabled = Service.Driver.IsEnable()
            };
            if (config.PairedDevice != null)
            {
                response.PairedDevice = new Device
                {
                    DeviceID = config.PairedDevice.DeviceID ?? "",
                    Model = config.PairedDevice.Model ?? "",
                    Name = config.PairedDevice.Name ?? "",
                    PairedAt = config.PairedDevice.PairedAt.ToString()
                };
            }
            if (config.OBR != null)
            {
                response.OBR = new OBRData
                {
                    OBRToken = config.OBR.AccessToken ?? "",
                    UserName = config.OBR.UserName ?? "",
                    ActivatedAt = config.OBR.ActivatedAt.ToString()
                };
            }
            if (config.Dev != null)
            {
                response.Dev = new DevSettings { ServerAddress = config.Dev.ServerAddress ?? "", Offline = config.Dev.Offline ?? "" };
            }
            return Task.FromResult(response);
        }

        public override Task<EnableOBRResponse> EnableOBR(EnableOBRRequest request, ServerCallContext context)
        {
            // The activation time is stamped on this side in UTC; any time the request might carry
            // is ignored.
            var (success, message) = ChangeConfig(() => Service.GlobalConfig.OBR = new Config.OnBehalfeRegisteration
            {
                AccessToken = request.AccessToken,
                UserName = request.Username,
                ActivatedAt = DateTime.UtcNow
            }, "OBR enabled.");
            return Task.FromResult(new EnableOBRResponse { Success = success, Message = message });
        }

        public override Task<DisableOBRResponse> DisableOBR(EmptyRequest request, ServerCallContext context)
        {
            // Setting the section to null is what disables OBR. GetConfig then leaves the OBR
            // field unset.
            var (success, message) = ChangeConfig(() => Service.GlobalConfig.OBR = null, "OBR disabled.");
            return Task.FromResult(new DisableOBRResponse { Success = success, Message = message });
        }

        /// <summary>
        /// An empty offline mode (the PairingTool CLI sends none) is stored as not set.
        /// </summary>
        public override Task<StatusResponse> SetDevMode(DevModeRequest request, ServerCallContext context)
        {
            var (success, message) = ChangeConfig(() => Service.GlobalConfig.Dev = new Config.Development
            {
                ServerAddress = request.ServerAddress,
                Offline = string.IsNullOrEmpty(request.Offline) ? null : request.Offline
            }, "Dev mode set.");
            return Task.FromResult(new StatusResponse { Success = success, Message = message });
        }

        private static DriverStatusResponse ChangeDriver(Func<bool> change, string done, string failed)
        {
            try
            {
                // An exception from the driver call is returned as its message with Success false,
                // so the client sees why the call failed.
                bool changed = change();
                return new DriverStatusResponse { Success = changed, Message = changed ? done : failed };
            }
            catch (Exception e)
            {
                Log.Error("[ServiceManagerGrpcService] Driver change failed: " + e.Message);
                return new DriverStatusResponse { Success = false, Message = e.Message };
            }
        }

        /// <summary>
        /// Applies one settings change and saves config.xml; a failure comes back as its message.
        /// </summary>
        private static (bool, string) ChangeConfig(Action change, string done)
        {
            try
            {
                change();
                // The change is applied before saving, so if Save throws, the in-memory config
                // keeps the change while the call reports failure.
                Service.GlobalConfig.Save();
                return (true, done);
            }
            catch (Exception e)
            {
                Log.Error("[ServiceManagerGrpcService] Config change failed: " + e.Message);
                return (false, e.Message);
            }
        }

        /// <summary>
        /// Leaves Ctrl+C and SIGTERM to end the process: the default console lifetime would only stop
        /// this host and wait for Main, which serves the driver until the process ends.
        /// </summary>
        private class ProcessLifetime : IHostLifetime
        {
            /// <summary>
            /// Returning at once without hooking console signals means Ctrl+C and SIGTERM get the
            /// runtime's default handling.
            /// </summary>
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
