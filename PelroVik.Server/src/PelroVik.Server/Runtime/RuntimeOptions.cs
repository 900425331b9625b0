namespace PelroVik.Server.Runtime;

/// <summary>Adapter-link timing: an adapter without a heartbeat for HeartbeatTimeout is disconnected; status is broadcast every StatusInterval.</summary>
public sealed class RuntimeOptions{public TimeSpan HeartbeatTimeout{get;set;}=TimeSpan.FromSeconds(15);public TimeSpan StatusInterval{get;set;}=TimeSpan.FromSeconds(2);}
