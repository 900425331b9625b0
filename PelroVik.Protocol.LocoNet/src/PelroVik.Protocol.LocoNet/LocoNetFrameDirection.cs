/*
 * Three values that tag a frame as received, transmitted or echoed.
 */
namespace PelroVik.Protocol.LocoNet;

public enum LocoNetFrameDirection
{
    Receive,
    Transmit,
    Echo
}
