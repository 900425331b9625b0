namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// OPC_SW_REQ (0xB0) or OPC_SW_ACK (0xBD): sets one switch output.
/// <c>SW1 = A6..A0</c>, <c>SW2 = 0,0,DIR,ON,A10..A7</c>; DIR=1 is closed, ON=1 drives the output.
/// </summary>
/// <param name="Value">The frame of the switch request.</param>
/// <param name="Address">The public, 1-based switch address.</param>
/// <param name="Direction">The requested switch direction.</param>
/// <param name="Active">Whether the output is switched on.</param>
/// <param name="Acknowledgement">Whether the request asks for a long acknowledgement (OPC_SW_ACK).</param>
public sealed record SwitchRequestMessage(LocoNetFrame Value, int Address, LocoNetSwitchDirection Direction, bool Active, bool Acknowledgement)
    : LocoNetMessage(Value, LocoNetMessageCategory.Switches, $"Switch {Address} {Direction} {(Active ? "on" : "off")}")
{
    /// <summary>
    /// Creates a switch request.
    /// </summary>
    /// <param name="address">The public, 1-based switch address.</param>
    /// <param name="direction">The switch direction.</param>
    /// <param name="active">Whether the output is switched on.</param>
    /// <param name="ensureAddressOutput">Rejects an address outside the LocoNet output range 1-2048 instead of wrapping it onto the wire.</param>
    public static SwitchRequestMessage Create(int address, LocoNetSwitchDirection direction, bool active, bool ensureAddressOutput = false)
    {
        if (ensureAddressOutput && address is < 1 or > 2048)
        {
            throw new ArgumentOutOfRangeException(nameof(address));
        }

        const byte opcode = 0xB0;
        // The wire operand is 0-based and 11 bits wide, so address 1 is sent as 0. Address 0 wraps
        // to 2047 and is reported back as 2048. Address is rebuilt from the operand, so it always
        // matches the frame.
        var operand = (address - 1) & 0x7FF;
        Span<byte> payload = stackalloc byte[2];
        payload[0] = (byte) (operand & 0x7F);
        // Example: address 300, closed, on gives operand 299 and bytes 0x2B and 0x32, which are
        // the high bits 2 plus 0x20 and 0x10.
        payload[1] = (byte) ((operand >> 7) | (direction == LocoNetSwitchDirection.Closed ? 0x20 : 0) | (active ? 0x10 : 0));

        return new SwitchRequestMessage(LocoNetFrame.Create(opcode, payload), operand + 1, direction, active, false);
    }
}
