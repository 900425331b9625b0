namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// OPC_SW_STATE (0xBC): asks for the state of one switch; the command station answers with a long acknowledgement.
/// </summary>
/// <param name="Value">The frame of the switch state request.</param>
/// <param name="Address">The public, 1-based switch address.</param>
public sealed record SwitchStateRequestMessage(LocoNetFrame Value, int Address)
    : LocoNetMessage(Value, LocoNetMessageCategory.Switches, $"Switch {Address} state request")
{
    /// <summary>
    /// Creates a switch state request.
    /// </summary>
    /// <param name="address">The public, 1-based switch address (1-2048).</param>
    public static SwitchStateRequestMessage Create(int address)
    {
        // Unlike SwitchRequestMessage.Create, this always throws on an out-of-range address, since
        // no wrapping mask is applied.
        if (address is < 1 or > 2048)
        {
            throw new ArgumentOutOfRangeException(nameof(address));
        }

        const byte opcode = 0xBC;
        Span<byte> payload = stackalloc byte[2];
        // Uses the switch request layout with DIR and ON left clear: address 300 gives 0x2B, 0x02.
        payload[0] = (byte) ((address - 1) & 0x7F);
        payload[1] = (byte) ((address - 1) >> 7);

        return new SwitchStateRequestMessage(LocoNetFrame.Create(opcode, payload), address);
    }
}
