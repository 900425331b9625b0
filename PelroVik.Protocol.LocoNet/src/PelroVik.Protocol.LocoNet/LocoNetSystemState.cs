/*
 * Track power and bus states; Unknown is zero, so it is the default.
 */
namespace PelroVik.Protocol.LocoNet;

public enum LocoNetSystemState
{
    Unknown,
    TrackPowerOff,
    TrackPowerOn,
    EmergencyIdle,
    Busy
}
