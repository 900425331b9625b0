/*
 * Two switch positions; Thrown is zero, so it is the default value.
 */
namespace PelroVik.Protocol.LocoNet;

public enum LocoNetSwitchDirection
{
    Thrown,
    Closed
}
