/*
 * Lists the four connection states an adapter can be in.
 */
namespace PelroVik.Server.Runtime;

public enum AdapterConnectionState
{
    Connecting,
    Connected,
    Disconnected,
    Error
}
