/*
 * Keeps a lock-guarded map from locomotive GUID to definition and a separate map from mfx UID to
 * station roster entry, and joins the two in TryResolve to produce an address entry.
 * UpdateDefinitions validates every definition before replacing the map, so a failing input leaves
 * the previous set in place. UpdateRoster replaces the mfx map on its own, and resolution uses
 * whichever roster was supplied last. Snapshot resolves every defined id while holding the same
 * lock.
 */
using System.Globalization;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin;

/// <summary>
/// Stable identity-to-address mapping owned by one station session.
/// </summary>
public sealed class MarklinLocomotiveRegistry
{
    /// <summary>
    /// Guards both dictionaries. Monitor locks are re-entrant, so Snapshot can call TryResolve
    /// while already holding it.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, LocomotiveDefinition> definitions = [];
    /// <summary>
    /// Holds only mfx roster entries that carry a UID. If the same UID appears twice, the later
    /// entry overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<uint, MarklinRosterLocomotive> mfxByUid = [];

    /// <summary>Replace complete mfx identity snapshot.</summary>
    public void UpdateRoster(IEnumerable<MarklinRosterLocomotive> roster)
    {
        lock (gate)
        {
            // Clearing first means locomotives missing from the new roster stop resolving as mfx.
            mfxByUid.Clear();
            foreach (var value in roster.Where(
                value => value.Protocol == MarklinLocomotiveProtocol.Mfx && value.MfxUid.HasValue))
            {
                mfxByUid[value.MfxUid!.Value] = value;
            }
        }
    }

    /// <summary>Replace definitions after validating all identifiers transactionally.</summary>
    public void UpdateDefinitions(IEnumerable<LocomotiveDefinition> values)
    {
        // Built outside the lock, so a throw from parsing or Decode leaves the current definitions
        // untouched. Duplicate ids keep the last definition.
        var next = new Dictionary<Guid, LocomotiveDefinition>();
        foreach (var value in values)
        {
            if (!Guid.TryParse(value.LocomotiveId, out var id))
            {
                throw new ArgumentException("Invalid Märklin locomotive ID.");
            }
            // Called only for its validation exceptions; the returned protocol is discarded here.
            _ = Decode(value);
            next[id] = value.Clone();
        }
        lock (gate)
        {
            definitions.Clear();
            foreach (var pair in next)
            {
                definitions[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>Resolve one locomotive to its protocol and production 14-bit Märklin address.</summary>
    public bool TryResolve(Guid id, out MarklinLocomotiveRegistryEntry? entry)
    {
        lock (gate)
        {
            if (!definitions.TryGetValue(id, out var definition))
            {
                entry = null;
                return false;
            }
            // The definition already passed Decode when it was stored, so this call recovers the
            // protocol rather than guarding against bad input.
            var protocol = Decode(definition);
            if (protocol != MarklinLocomotiveProtocol.Mfx)
            {
                entry = new(
                    id,
                    definition.Clone(),
                    protocol,
                    MarklinLocomotiveAddressCodec.Encode(protocol, definition.DigitalAddress),
                    null,
                    null,
                    true,
                    null);
                return true;
            }
            // An unresolvable mfx locomotive still returns true, with Available false and a
            // reason, so callers must check Available rather than the return value.
            if (!TryMfxUid(definition.ExternalReference, out var uid))
            {
                entry = new(
                    id,
                    definition.Clone(),
                    protocol,
                    0,
                    null,
                    null,
                    false,
                    "mfx-uid-missing");
                return true;
            }
            if (!mfxByUid.TryGetValue(uid, out var station))
            {
                entry = new(
                    id,
                    definition.Clone(),
                    protocol,
                    0,
                    uid,
                    null,
                    false,
                    "mfx-not-in-station-roster");
                return true;
            }
            // Uses the roster's SID when present, otherwise the low 14 bits of its LocId; for
            // example, a LocId of 0x4005 gives 5. The definition's DigitalAddress is not used for
            // mfx here.
            var sid = station.Sid ?? unchecked((ushort)(station.LocId & 0x3FFFu));
            // The address is 0x4000 OR the SID, so SID 5 gives LocId 0x4005.
            entry = new(
                id,
                definition.Clone(),
                protocol,
                0x4000u | sid,
                uid,
                sid,
                true,
                null);
            return true;
        }
    }

    /// <summary>Point-in-time entries for observability.</summary>
    public IReadOnlyList<MarklinLocomotiveRegistryEntry> Snapshot()
    {
        lock (gate)
        {
            return [.. definitions.Keys.Select(id =>
            {
                // Every key comes from definitions, so TryResolve always assigns a non-null entry,
                // which is why the null-forgiving operator holds.
                _ = TryResolve(id, out var entry);
                return entry!;
            })];
        }
    }

    /// <summary>Parse contract-compliant <c>mfx:&lt;8 hexadecimal digits&gt;</c>.</summary>
    public static bool TryMfxUid(string? externalReference, out uint uid)
    {
        // After trimming, the input must be exactly 12 characters: "mfx:" (any case) plus 8 hex
        // digits. For example, "MFX:0000ABCD" gives 0xABCD. The values 0 and 0xFFFFFFFF are
        // rejected.
        uid = 0;
        var value = externalReference?.Trim();
        if (value is null || value.Length != 12 ||
            !value.StartsWith("mfx:", StringComparison.OrdinalIgnoreCase) ||
            !uint.TryParse(value.AsSpan(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uid))
        {
            return false;
        }
        return uid is not (0 or uint.MaxValue);
    }

    /// <summary>
    /// Maps names such as "mm2" or "DCC" case-insensitively and throws on anything else. For DCC
    /// and Motorola it runs the codec's Encode for its checks. For mfx it requires DigitalAddress
    /// to fit 14 bits, from 1 to 0x3FFF.
    /// </summary>
    private static MarklinLocomotiveProtocol Decode(LocomotiveDefinition value)
    {
        var protocol = value.DecoderProtocol.Trim().ToLowerInvariant() switch
        {
            "dcc" => MarklinLocomotiveProtocol.Dcc,
            "motorola" or "mm" or "mm2" => MarklinLocomotiveProtocol.Motorola,
            "mfx" => MarklinLocomotiveProtocol.Mfx,
            _ => MarklinLocomotiveProtocol.Unknown,
        };
        if (protocol == MarklinLocomotiveProtocol.Unknown)
        {
            throw new ArgumentException("Märklin locomotive protocol must be DCC, Motorola/MM2 or mfx.");
        }
        if (protocol != MarklinLocomotiveProtocol.Mfx)
        {
            _ = MarklinLocomotiveAddressCodec.Encode(protocol, value.DigitalAddress);
        }
        if (protocol == MarklinLocomotiveProtocol.Mfx &&
            value.DigitalAddress is < 1 or > 0x3FFF)
        {
            throw new ArgumentException("Invalid mfx SID.");
        }
        return protocol;
    }
}

/// <summary>Production locomotive identity and address resolution result.</summary>
public sealed record MarklinLocomotiveRegistryEntry(
    Guid LocomotiveId,
    LocomotiveDefinition Definition,
    MarklinLocomotiveProtocol Protocol,
    uint LocId,
    uint? MfxUid,
    ushort? Sid,
    bool Available,
    string? UnavailableReason);
