/*
 * Gets frame length from opcode bits 5 and 6: 0xA0 gives (0xA0>>5)&3 = 1, four bytes. Value 3
 * means variable, taking the caller's length instead.
 */
namespace PelroVik.Protocol.LocoNet;

public static class LocoNetFrameLength
{
    public static int GetFixedLength(byte opcode) => ((opcode >> 5) & 0b11) switch
    {
        0b00 => 2,
        0b01 => 4,
        0b10 => 6,
        _ => 0,
    };

    public static int GetExpectedLength(byte opcode, int variableLength)
    {
        if ((opcode & 0x80) == 0) throw new ArgumentException("A LocoNet opcode must have bit 7 set.", nameof(opcode));
        var fixedLength = GetFixedLength(opcode);
        return fixedLength == 0 ? variableLength : fixedLength;
    }
}
