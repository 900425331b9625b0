namespace PelroVik.Protocol.ECoS;

/// <summary>Version information the ECoS reports for its base object 1.</summary>
public sealed record ECoSDeviceInformation(string ProtocolVersion, string ApplicationVersion, string HardwareVersion);
