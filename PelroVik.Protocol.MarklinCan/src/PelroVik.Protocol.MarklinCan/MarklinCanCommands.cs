namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// High-level command constructors for the public Märklin CAN protocol.
/// </summary>
public static class MarklinCanCommands
{
    /// <summary>Builds the global emergency-stop command; 0 addresses all devices.</summary>
    public static MarklinSystemMessage SystemStop(uint targetUid = 0) => new(targetUid, MarklinSystemSubcommand.Stop);
    /// <summary>Builds the global go/release command; 0 addresses all devices.</summary>
    public static MarklinSystemMessage SystemGo(uint targetUid = 0) => new(targetUid, MarklinSystemSubcommand.Go);
    /// <summary>Builds the global halt command; 0 addresses all devices.</summary>
    public static MarklinSystemMessage SystemHalt(uint targetUid = 0) => new(targetUid, MarklinSystemSubcommand.Halt);
    /// <summary>Builds the public locomotive emergency-stop command.</summary>
    public static MarklinSystemMessage EmergencyStopLocomotive(uint locId) => new(locId, MarklinSystemSubcommand.EmergencyStopLocomotive);
    /// <summary>Builds the command that ends the locomotive cycle.</summary>
    public static MarklinSystemMessage EndLocomotiveCycle(uint locId) => new(locId, MarklinSystemSubcommand.EndLocomotiveCycle);
    /// <summary>Builds the command selecting the locomotive protocol.</summary>
    public static MarklinSystemMessage SetLocomotiveProtocol(uint locId, byte protocol) => new(locId, MarklinSystemSubcommand.LocomotiveProtocol, [protocol]);
    /// <summary>Sets the accessory switch time in units of 10 ms.</summary>
    public static MarklinSystemMessage SetAccessorySwitchTime(ushort timeInTenMilliseconds, uint targetUid = 0)
    {
        // Two-byte value holding the switch time in 10 ms units as written by MarklinCanBinary;
        // for example, 20 means 200 ms.
        byte[] value = new byte[2];
        MarklinCanBinary.WriteUInt16(value, timeInTenMilliseconds);
        return new(targetUid, MarklinSystemSubcommand.AccessorySwitchTime, value);
    }
    /// <summary>Requests status for a device UID and channel.</summary>
    public static MarklinSystemMessage SystemStatus(uint deviceUid, byte channel) => new(deviceUid, MarklinSystemSubcommand.Status, [channel]);
    /// <summary>Requests the device identifier.</summary>
    public static MarklinSystemMessage DeviceIdentifier(uint deviceUid) => new(deviceUid, MarklinSystemSubcommand.DeviceIdentifier);
    /// <summary>Requests a reset of the given target.</summary>
    public static MarklinSystemMessage Reset(uint deviceUid, byte target) => new(deviceUid, MarklinSystemSubcommand.Reset, [target]);
    /// <summary>Builds the interface ping/discovery command.</summary>
    public static MarklinPingMessage Ping() => new();
    /// <summary>Builds the empty-format locomotive discovery command.</summary>
    public static MarklinLocomotiveDiscoveryMessage DiscoverAll() => new([]);
    /// <summary>Builds protocol-filtered discovery.</summary>
    public static MarklinLocomotiveDiscoveryMessage DiscoverProtocol(byte protocol) => new([protocol]);
    /// <summary>Builds discovery for one identity with an identifier range.</summary>
    public static MarklinLocomotiveDiscoveryMessage Discover(uint identity, byte range)
    {
        // Five-byte discovery payload: the 4-byte identity, then the range byte at offset 4.
        byte[] data = new byte[5];
        MarklinCanBinary.WriteUInt32(data, identity);
        data[4] = range;
        return new(data);
    }
    /// <summary>Binds an mfx UID to a SID.</summary>
    public static MarklinMfxBindMessage BindMfx(uint uid, ushort sid) => new(uid, sid);
    /// <summary>Verifies the SID bound to an mfx UID.</summary>
    public static MarklinMfxVerifyMessage VerifyMfx(uint uid, ushort sid) => new(uid, sid);
    /// <summary>Requests the locomotive speed.</summary>
    public static MarklinLocomotiveSpeedMessage GetSpeed(uint locId) => new(locId);
    /// <summary>Sets the locomotive speed from a normalized value.</summary>
    public static MarklinLocomotiveSpeedMessage SetSpeed(uint locId, double normalized) => new(locId, MarklinSpeedCodec.Encode(normalized));
    /// <summary>Requests the current direction.</summary>
    public static MarklinLocomotiveDirectionMessage GetDirection(uint locId) => new(locId);
    /// <summary>Writes the locomotive direction.</summary>
    public static MarklinLocomotiveDirectionMessage SetDirection(uint locId, MarklinLocomotiveDirection direction) => new(locId, direction);
    /// <summary>Requests F0..F31.</summary>
    public static MarklinLocomotiveFunctionMessage GetFunction(uint locId, int function) => new(locId, CheckedFunction(function));
    /// <summary>Switches F0..F31 on or off.</summary>
    public static MarklinLocomotiveFunctionMessage SetFunction(uint locId, int function, bool on)
        => new(locId, CheckedFunction(function), (byte)(on ? 1 : 0));
    /// <summary>Reads configuration data at the specified CV/index and one-byte count.</summary>
    public static MarklinReadConfigMessage ReadConfig(uint locId, ushort cv, byte index, byte count)
        => new(locId, cv, index, count);
    /// <summary>Writes configuration data at the specified CV/index with the given control byte.</summary>
    public static MarklinWriteConfigMessage WriteConfig(uint locId, ushort cv, byte index, byte value, byte control)
        => new(locId, cv, index, value, control);
    /// <summary>Switches an accessory position; optional pulse length is rounded to 10 ms.</summary>
    public static MarklinAccessorySwitchMessage SwitchAccessory(uint locId, byte position, bool active, TimeSpan? pulse = null)
    {
        // A null pulse leaves the time field out. Otherwise the pulse becomes 10 ms units rounded
        // half to even, so 25 ms gives 2 and 35 ms gives 4. Negative pulses become 0 and very long
        // ones 65535. After the clamp the checked cast cannot overflow.
        ushort? time = pulse is null
            ? null
            : checked((ushort)Math.Clamp(Math.Round(pulse.Value.TotalMilliseconds / 10), 0, ushort.MaxValue));
        return new(locId, position, (byte)(active ? 1 : 0), time);
    }
    /// <summary>Polls one S88 bus with the given number of modules.</summary>
    public static MarklinS88PollingMessage PollS88(uint deviceUid, byte modules) => new(deviceUid, modules);
    /// <summary>Requests feedback status for a device and contact identifier.</summary>
    public static MarklinS88EventMessage GetS88(ushort deviceIdentifier, ushort contactIdentifier)
        => new(deviceIdentifier, contactIdentifier);
    /// <summary>Requests status data for a device and index.</summary>
    public static MarklinStatusDataMessage GetStatusData(uint deviceUid, byte index)
    {
        byte[] data = new byte[5];
        MarklinCanBinary.WriteUInt32(data, deviceUid);
        data[4] = index;
        return new(data);
    }
    /// <summary>
    /// Builds the 8/24-byte config-data request chunks for a name and optional 0..16-byte qualifier.
    /// </summary>
    public static IReadOnlyList<MarklinConfigDataRequestMessage> RequestConfigData(string name, string? qualifier = null)
    {
        // A whitespace-only name is rejected like an empty one. The ASCII check makes the byte
        // count equal the character count, which AddPadded relies on.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 8 || name.Any(character => character > 127))
            throw new ArgumentException("Märklin config-data names contain one to eight ASCII characters.", nameof(name));
        // 24 bytes is the 8-byte name field plus the 16-byte qualifier field.
        List<byte> bytes = new(24);
        AddPadded(bytes, name, 8);
        if (qualifier is not null)
        {
            // A non-null qualifier, even an empty one, always adds a full 16-byte zero-padded
            // field, giving three chunks instead of one.
            if (qualifier.Length > 16 || qualifier.Any(character => character > 127))
                throw new ArgumentException("Config-data qualifiers contain at most 16 ASCII characters.", nameof(qualifier));
            AddPadded(bytes, qualifier, 16);
        }
        // The total is always 8 or 24 bytes, so every chunk is exactly 8 bytes long.
        return bytes.Chunk(8).Select(chunk => new MarklinConfigDataRequestMessage(chunk)).ToArray();
    }
    /// <summary>Checks whether a response belongs to a request by command/sub-command and stable addressing fields.</summary>
    public static bool ResponseMatches(MarklinCanMessage request, MarklinCanMessage response)
    {
        // Frames that are not responses never match, nor do responses to a different command.
        if (!response.Response || request.Command != response.Command) return false;
        // Speed and direction match on loc ID alone, mfx verify on UID alone, and a ping on any
        // ping response. Config-data requests need identical request bytes. Every other request
        // matches on the command alone.
        return request switch
        {
            MarklinSystemMessage r when response is MarklinSystemMessage s => r.TargetUid == s.TargetUid && r.Subcommand == s.Subcommand,
            MarklinMfxBindMessage r when response is MarklinMfxBindMessage s => r.MfxUid == s.MfxUid && r.Sid == s.Sid,
            MarklinMfxVerifyMessage r when response is MarklinMfxVerifyMessage s => r.MfxUid == s.MfxUid,
            MarklinLocomotiveSpeedMessage r when response is MarklinLocomotiveSpeedMessage s => r.LocId == s.LocId,
            MarklinLocomotiveDirectionMessage r when response is MarklinLocomotiveDirectionMessage s => r.LocId == s.LocId,
            MarklinLocomotiveFunctionMessage r when response is MarklinLocomotiveFunctionMessage s => r.LocId == s.LocId && r.FunctionNumber == s.FunctionNumber,
            MarklinReadConfigMessage r when response is MarklinReadConfigMessage s => r.LocId == s.LocId && r.CvNumber == s.CvNumber && r.CvIndex == s.CvIndex,
            MarklinWriteConfigMessage r when response is MarklinWriteConfigMessage s => r.LocId == s.LocId && r.CvNumber == s.CvNumber && r.CvIndex == s.CvIndex,
            MarklinAccessorySwitchMessage r when response is MarklinAccessorySwitchMessage s => r.LocId == s.LocId && r.Position == s.Position,
            MarklinPingMessage when response is MarklinPingMessage => true,
            MarklinConfigDataRequestMessage r when response is MarklinConfigDataRequestMessage s
                => r.RequestData.AsSpan().SequenceEqual(s.RequestData),
            _ => true,
        };
    }
    /// <summary>
    /// Function numbers outside 0..31 throw before any message is built.
    /// </summary>
    private static byte CheckedFunction(int function)
        => function is < 0 or > 31 ? throw new ArgumentOutOfRangeException(nameof(function)) : (byte)function;
    /// <summary>
    /// Appends the ASCII bytes and then zeros up to the field length. Callers must keep the value
    /// within the length, because a negative repeat count throws.
    /// </summary>
    private static void AddPadded(List<byte> target, string value, int length)
    {
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(value);
        target.AddRange(bytes);
        target.AddRange(Enumerable.Repeat((byte)0, length - bytes.Length));
    }
}
