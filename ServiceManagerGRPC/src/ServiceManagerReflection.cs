/*
 * Builds, once per process, the Protobuf reflection descriptor for the service manager's messages
 * and service from an embedded serialized descriptor. It also links each message in that
 * descriptor to its generated C# class, parser and property names. The static constructor does all
 * the work before the first member access, so callers only need to read Descriptor. The Protobuf
 * runtime and any gRPC code that needs field or method metadata take it from here.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ServiceManagerGRPC {

  /// <summary>Holder for reflection information generated from Protos/service_manager.proto</summary>
  public static class ServiceManagerReflection {
    #region Descriptor
    /// <summary>
    /// Set only by the static constructor and never reassigned in this class, so every reader sees
    /// the same instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Reading this triggers the static constructor first, so the value is already built; if
    /// construction threw, the access fails with a TypeInitializationException instead of returning
    /// null.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      // Each call returns the same shared descriptor object, not a copy.
      get { return descriptor; }
    }

    /// <summary>
    /// The runtime runs this at most once, before the first access to any static member, which
    /// makes initialization thread-safe without explicit locking.
    /// </summary>
    static ServiceManagerReflection() {
      // Convert.FromBase64String decodes the joined chunks into descriptor bytes and throws
      // FormatException if the text is malformed. The empty FileDescriptor array means this
      // descriptor imports no other proto files. In the outer GeneratedClrTypeInfo, null is passed
      // for enum types and extensions, and the nested array lists 13 message infos. Those infos
      // are matched to the serialized message definitions by position, so their order must follow
      // the proto file. Each info also holds property names that must match the generated C#
      // properties field by field. For example, ConfigResponse lists Token, AppID, PairedDevice,
      // OBR, IsDriverEnabled and Dev, while EmptyRequest passes null because it has no fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(
          global::System.Convert.FromBase64String(
              string.Concat(
            "ChxQcm90b3Mvc2VydmljZV9tYW5hZ2VyLnByb3RvEhJTZXJ2aWNlTWFuYWdl",
            "ckdSUEMiOAoORGV2TW9kZVJlcXVlc3QSFQoNU2VydmVyQWRkcmVzcxgBIAEo",
            "CRIPCgdPZmZsaW5lGAIgASgJIjIKDlN0YXR1c1Jlc3BvbnNlEg8KB3N1Y2Nl",
            "c3MYASABKAgSDwoHbWVzc2FnZRgCIAEoCSI4ChREcml2ZXJTdGF0dXNSZXNw",
            "b25zZRIPCgdzdWNjZXNzGAEgASgIEg8KB21lc3NhZ2UYAiABKAkiNwoTQ3Jl",
            "YXRlQXBwSURSZXNwb25zZRIPCgdzdWNjZXNzGAEgASgIEg8KB21lc3NhZ2UY",
            "AiABKAkiPAoYVXBkYXRlRGV2aWNlSW5mb1Jlc3BvbnNlEg8KB3N1Y2Nlc3MY",
            "ASABKAgSDwoHbWVzc2FnZRgCIAEoCSIOCgxFbXB0eVJlcXVlc3QiOQoQRW5h",
            "YmxlT0JSUmVxdWVzdBITCgthY2Nlc3NUb2tlbhgBIAEoCRIQCgh1c2VybmFt",
            "ZRgCIAEoCSI1ChFFbmFibGVPQlJSZXNwb25zZRIPCgdzdWNjZXNzGAEgASgI",
            "Eg8KB21lc3NhZ2UYAiABKAkiNgoSRGlzYWJsZU9CUlJlc3BvbnNlEg8KB3N1",
            "Y2Nlc3MYASABKAgSDwoHbWVzc2FnZRgCIAEoCSJCCgdPQlJEYXRhEhAKCE9C",
            "UlRva2VuGAEgASgJEhAKCFVzZXJOYW1lGAIgASgJEhMKC0FjdGl2YXRlZEF0",
            "GAMgASgJIkkKBkRldmljZRIQCghEZXZpY2VJRBgBIAEoCRINCgVNb2RlbBgC",
            "IAEoCRIMCgROYW1lGAMgASgJEhAKCFBhaXJlZEF0GAQgASgJIjUKC0RldlNl",
            "dHRpbmdzEhUKDVNlcnZlckFkZHJlc3MYASABKAkSDwoHT2ZmbGluZRgCIAEo",
            "CSLRAQoOQ29uZmlnUmVzcG9uc2USDQoFVG9rZW4YASABKAkSDQoFQXBwSUQY",
            "AiABKAkSMAoMUGFpcmVkRGV2aWNlGAMgASgLMhouU2VydmljZU1hbmFnZXJH",
            "UlBDLkRldmljZRIoCgNPQlIYBCABKAsyGy5TZXJ2aWNlTWFuYWdlckdSUEMu",
            "T0JSRGF0YRIXCg9Jc0RyaXZlckVuYWJsZWQYBSABKAgSLAoDRGV2GAYgASgL",
            "Mh8uU2VydmljZU1hbmFnZXJHUlBDLkRldlNldHRpbmdzMoIFCg5TZXJ2aWNl",
            "TWFuYWdlchJbCg1EaXNhYmxlRHJpdmVyEiAuU2VydmljZU1hbmFnZXJHUlBD",
            "LkVtcHR5UmVxdWVzdBooLlNlcnZpY2VNYW5hZ2VyR1JQQy5Ecml2ZXJTdGF0",
            "dXNSZXNwb25zZRJaCgxFbmFibGVEcml2ZXISIC5TZXJ2aWNlTWFuYWdlckdS",
            "UEMuRW1wdHlSZXF1ZXN0GiguU2VydmljZU1hbmFnZXJHUlBDLkRyaXZlclN0",
            "YXR1c1Jlc3BvbnNlElwKEFVwZGF0ZURldmljZUluZm8SGi5TZXJ2aWNlTWFu",
            "YWdlckdSUEMuRGV2aWNlGiwuU2VydmljZU1hbmFnZXJHUlBDLlVwZGF0ZURl",
            "dmljZUluZm9SZXNwb25zZRJRCglHZXRDb25maWcSIC5TZXJ2aWNlTWFuYWdl",
            "ckdSUEMuRW1wdHlSZXF1ZXN0GiIuU2VydmljZU1hbmFnZXJHUlBDLkNvbmZp",
            "Z1Jlc3BvbnNlElgKCUVuYWJsZU9CUhIkLlNlcnZpY2VNYW5hZ2VyR1JQQy5F",
            "bmFibGVPQlJSZXF1ZXN0GiUuU2VydmljZU1hbmFnZXJHUlBDLkVuYWJsZU9C",
            "UlJlc3BvbnNlElYKCkRpc2FibGVPQlISIC5TZXJ2aWNlTWFuYWdlckdSUEMu",
            "RW1wdHlSZXF1ZXN0GiYuU2VydmljZU1hbmFnZXJHUlBDLkRpc2FibGVPQlJS",
            "ZXNwb25zZRJUCgpTZXREZXZNb2RlEiIuU2VydmljZU1hbmFnZXJHUlBDLkRl",
            "dk1vZGVSZXF1ZXN0GiIuU2VydmljZU1hbmFnZXJHUlBDLlN0YXR1c1Jlc3Bv",
            "bnNlYgZwcm90bzM=")),
          new pbr::FileDescriptor[] {
          }, new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DevModeRequest), global::ServiceManagerGRPC.DevModeRequest.Parser, new[]{ "ServerAddress", "Offline" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.StatusResponse), global::ServiceManagerGRPC.StatusResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DriverStatusResponse), global::ServiceManagerGRPC.DriverStatusResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.CreateAppIDResponse), global::ServiceManagerGRPC.CreateAppIDResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.UpdateDeviceInfoResponse), global::ServiceManagerGRPC.UpdateDeviceInfoResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.EmptyRequest), global::ServiceManagerGRPC.EmptyRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.EnableOBRRequest), global::ServiceManagerGRPC.EnableOBRRequest.Parser, new[]{ "AccessToken", "Username" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.EnableOBRResponse), global::ServiceManagerGRPC.EnableOBRResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DisableOBRResponse), global::ServiceManagerGRPC.DisableOBRResponse.Parser, new[]{ "Success", "Message" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.OBRData), global::ServiceManagerGRPC.OBRData.Parser, new[]{ "OBRToken", "UserName", "ActivatedAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.Device), global::ServiceManagerGRPC.Device.Parser, new[]{ "DeviceID", "Model", "Name", "PairedAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.DevSettings), global::ServiceManagerGRPC.DevSettings.Parser, new[]{ "ServerAddress", "Offline" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ServiceManagerGRPC.ConfigResponse), global::ServiceManagerGRPC.ConfigResponse.Parser, new[]{ "Token", "AppID", "PairedDevice", "OBR", "IsDriverEnabled", "Dev" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
