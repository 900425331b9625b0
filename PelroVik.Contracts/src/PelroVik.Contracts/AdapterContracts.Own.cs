using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

[JsonSerializable(typeof(AdapterCapabilities))]
[JsonSerializable(typeof(AdapterHardwareStatus))]
[JsonSerializable(typeof(AdapterStatus))]
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(DateTimeOffset?))]
[JsonSerializable(typeof(Guid))]
public sealed partial class ObraLinAdapterJsonContext : JsonSerializerContext;
