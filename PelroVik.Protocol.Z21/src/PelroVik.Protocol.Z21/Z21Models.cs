/*
 * Holds a Z21 firmware version as a comparable major/minor pair. It is built from BCD bytes,
 * either packed into a 32-bit value or passed separately, and printed with a two-digit minor part,
 * so 1.5 shows as "1.05".
 */
using System.Buffers.Binary;

namespace PelroVik.Protocol.Z21;

public readonly record struct Z21FirmwareVersion(int Major,int Minor) : IComparable<Z21FirmwareVersion>
{
    public static Z21FirmwareVersion FromBcd(uint value) => new(Bcd((byte)(value >> 8)),Bcd((byte)value));
    public static Z21FirmwareVersion FromBytes(byte major,byte minor) => new(Bcd(major),Bcd(minor));
    /// <summary>
    /// Each nibble is one decimal digit: 0x43 gives 4 × 10 + 3 = 43, so FromBcd(0x0143) yields
    /// 1.43. Bits above 15 of the packed value are ignored.
    /// </summary>
    private static int Bcd(byte value) => ((value >> 4) * 10) + (value & 0x0F);
    /// <summary>
    /// Major decides first and minor only breaks a tie. All four comparison operators defer to
    /// this.
    /// </summary>
    public int CompareTo(Z21FirmwareVersion other) => Major==other.Major?Minor.CompareTo(other.Minor):Major.CompareTo(other.Major);
    public static bool operator >=(Z21FirmwareVersion left, Z21FirmwareVersion right) => left.CompareTo(right) >= 0;
    public static bool operator <=(Z21FirmwareVersion left, Z21FirmwareVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >(Z21FirmwareVersion left, Z21FirmwareVersion right) => left.CompareTo(right) > 0;
    public static bool operator <(Z21FirmwareVersion left, Z21FirmwareVersion right) => left.CompareTo(right) < 0;
    public override string ToString()=>$"{Major}.{Minor:00}";
}
