/*
 * Checks and normalizes accessory configurations, then wraps them as stored accessories and route
 * commands. Validate applies its rules in order and throws ContentValidationException at the first
 * one that fails. On success it returns a copy whose text fields pass through
 * RollingStockValues.Text with length limits and whose addresses are sorted by Index.
 */
namespace PelroVik.Domain;

public sealed record AccessoryData(string Name, string ShortName, string Description, AccessoryType AccessoryType, TurnoutType? TurnoutType, IReadOnlyList<AccessoryAddress> Addresses, bool Active = true, int SortOrder = 0, int SignalAspectCount = 2, IReadOnlyList<AccessoryStateDigitalMapping>? StateMappings = null, SignalType SignalType = SignalType.Main) {
    public AccessoryData Validate() {
        // A turnout needs a defined TurnoutType; every other accessory type must leave TurnoutType
        // null.
        if (!Enum.IsDefined(AccessoryType) || (AccessoryType == AccessoryType.Turnout ? TurnoutType is not { } turnoutType || !Enum.IsDefined(turnoutType) : TurnoutType is not null)) throw new ContentValidationException("Select a valid accessory and turnout type.");
        // A null Output passes, because the pattern is false for null. Duplicate indexes fail:
        // indexes 0 and 0 give one distinct value for two addresses.
        if (Addresses is null || Addresses.Count is < 1 or > 16 || Addresses.Any(a => a is null || a.Index is < 0 or > 15 || a.Address < 0 || a.Output is < 0) || Addresses.Select(a => a.Index).Distinct().Count() != Addresses.Count) throw new ContentValidationException("Provide 1..16 addresses with unique output indexes and nonnegative addresses/outputs.");
        ContentMetadata.ValidateSortOrder(SortOrder);
        // && binds tighter than ||, so each double-slip variant is checked only against its own
        // address count.
        if (TurnoutType == Domain.TurnoutType.DoubleSlipSingleMotor && Addresses.Count != 1 || TurnoutType == Domain.TurnoutType.DoubleSlip && Addresses.Count != 2) throw new ContentValidationException("A single-motor double slip requires one address; a two-motor double slip requires two addresses.");
        // Non-signal accessories must keep the default of two aspects.
        if (SignalAspectCount is < 2 or > 4 || AccessoryType != AccessoryType.Signal && SignalAspectCount != 2) throw new ContentValidationException("Select two, three or four signal aspects.");
        // A distant signal allows at most three aspects, and non-signals must keep
        // SignalType.Main.
        if (!Enum.IsDefined(SignalType) || AccessoryType != AccessoryType.Signal && SignalType != SignalType.Main || SignalType == SignalType.Distant && SignalAspectCount > 3) throw new ContentValidationException("Select a valid main or distant signal configuration.");
        if (StateMappings is not null) {
            // These are the position keys allowed for this type, turnout and aspect count; the
            // mappings are compared against them.
            var states = AccessoryPositions.Allowed(AccessoryType, TurnoutType, SignalAspectCount).Select(AccessoryPositions.Key).ToHashSet();
            var addressSet = Addresses.Select(a => a.Address).ToHashSet();
            // Addresses must be unique and within 1..2048. Each allowed state needs exactly one
            // mapping with active commands covering every address. Closed flags joined in address
            // order must differ per state: with two addresses, two states both mapping to
            // "True,False" fail.
            if (addressSet.Count != Addresses.Count || addressSet.Any(a => a is < 1 or > 2048) || StateMappings.Count != states.Count || StateMappings.Any(m => m is null || !states.Contains(m.State) || m.OutputCommands is null || m.OutputCommands.Count != addressSet.Count || m.OutputCommands.Any(c => c is null || !c.Active) || !m.OutputCommands.Select(c => c.Address).ToHashSet().SetEquals(addressSet)) || StateMappings.Select(m => m.State).Distinct().Count() != states.Count || StateMappings.Select(m => string.Join(",", m.OutputCommands.OrderBy(c => c.Address).Select(c => c.Closed))).Distinct().Count() != states.Count) throw new ContentValidationException("Every position requires a distinct output combination for all configured addresses (1..2048).");
        }
        // A new record is returned and the original instance is left unchanged.
        return this with { Name = RollingStockValues.Text(Name, nameof(Name), 120, true), ShortName = RollingStockValues.Text(ShortName, nameof(ShortName), 120, false), Description = RollingStockValues.Text(Description, nameof(Description), 2000, false), Addresses = Addresses.OrderBy(a => a.Index).ToArray() };
    }
}
public sealed record Accessory(Guid Id, Guid TrackPlanId, AccessoryData Data, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);
/// <summary>
/// Output is optional, and Validate accepts it when null.
/// </summary>
public sealed record AccessoryAddress(int Index, int Address, int? Output = null);
public sealed record AccessoryRouteCommand(Guid Id, Guid AccessoryRouteId, Guid AccessoryId, AccessoryPosition TargetState, int Sequence);
