/*
 * Holds LocoNet serial line and send-scheduler settings with their defaults. IsValid decides
 * whether a bound set of values can be used.
 */
using System.IO.Ports;

namespace PelroVik.Adapter.LocoNet;

/// <summary>
/// Serial line and send-scheduler settings of the LocoNet adapter (configuration sections LocoNet and PelroVik:LocoNet).
/// </summary>
public sealed class LocoNetOptions
{
    /// <summary>
    /// The empty default fails IsValid until a port name is configured.
    /// </summary>
    public string SerialPort { get; set; } = "";
    public int BaudRate { get; set; } = 115200;
    public Parity Parity { get; set; } = Parity.None;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Handshake Handshake { get; set; } = Handshake.RequestToSend;
    public int QueueCapacity { get; set; } = 256;
    public int EchoTimeoutMs { get; set; } = 500;
    public int LackTimeoutMs { get; set; } = 1000;
    public int RetryCount { get; set; } = 2;
    public int FrameMonitorCapacity { get; set; } = 1000;
    public string? CapturePath { get; set; }

    /// <summary>
    /// For example, DataBits 9, StopBits.None or FrameMonitorCapacity 0 fail, while RetryCount 0
    /// passes. Parity, Handshake and CapturePath are not checked.
    /// </summary>
    public bool IsValid() => !string.IsNullOrWhiteSpace(SerialPort) &&
        BaudRate > 0 && DataBits is >= 5 and <= 8 && StopBits != StopBits.None &&
        QueueCapacity > 0 && EchoTimeoutMs > 0 && LackTimeoutMs > 0 && RetryCount >= 0 &&
        FrameMonitorCapacity is >= 1 and <= 1_000_000;
}
