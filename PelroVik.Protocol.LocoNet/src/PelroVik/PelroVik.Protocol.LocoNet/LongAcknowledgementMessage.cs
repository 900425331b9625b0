namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// Represents the LocoNet long acknowledgement message.
/// </summary>
/// <param name="Value">The frame of the long acknowledgement message.</param>
/// <param name="RespondingOpcode">The opcode of the acknowledged message.</param>
/// <param name="Code">The operation code.</param>
public sealed record LongAcknowledgementMessage(LocoNetFrame Value, byte RespondingOpcode, byte Code) : LocoNetMessage(Value, LocoNetMessageCategory.System, $"Long acknowledgement of 0x{RespondingOpcode:X2}: 0x{Code:X2}")
{
    /// <summary>
    /// Gets a value indicating whether the acknowledged operation was accepted.
    /// </summary>
    public bool Accepted => Code != 0;
}
