/*
 * Calls the Domain validation rules directly, without any storage. It covers slug derivation in
 * ContentMetadata, shape rules for TrackElement, distinct output combinations for turnout
 * positions, and role values for a setup's digital system. Each theory row says whether Validate
 * must pass or throw ContentValidationException.
 */
using PelroVik.Domain;

namespace PelroVik.Domain.Tests;

public class DomainValidationTests
{
    [Fact]
    public void Metadata_derives_slug_from_name_and_rejects_malformed_slug()
    {
        // The name is trimmed and lowercased, spaces become hyphens and ü becomes ue, so "  Weiche
        // Süd 1 " becomes "weiche-sued-1". A slug given with a double hyphen is rejected.
        Assert.Equal("weiche-sued-1", ContentMetadata.Validate("  Weiche Süd 1 ", null, null).Slug);
        Assert.Throws<ContentValidationException>(() => ContentMetadata.Validate("Weiche", "Weiche--1", ""));
    }

    /// <summary>
    /// A Straight is valid with variant normal, a Curve only with a direction variant such as
    /// left-45. Feedback module "3" passes under loconet-16 but "300" fails. The Signal row with
    /// native addressing and the Turnout row as built here both fail.
    /// </summary>
    [Theory]
    [InlineData(TrackElementType.Straight, 0.5, "normal", null, null, true)]
    [InlineData(TrackElementType.Curve, 0.5, "normal", null, null, false)]
    [InlineData(TrackElementType.Curve, 2, "left-45", null, null, true)]
    [InlineData(TrackElementType.Straight, 2, "left-45", null, null, false)]
    [InlineData(TrackElementType.Straight, 2, "normal", "3", "loconet-16", true)]
    [InlineData(TrackElementType.Straight, 2, "normal", "300", "loconet-16", false)]
    [InlineData(TrackElementType.Signal, 2, "normal", "3", "native", false)]
    [InlineData(TrackElementType.Turnout, 2, "normal", null, null, false)]
    public void Track_element_rules(TrackElementType type, double width, string variant, string? module, string? addressing, bool valid)
    {
        // A feedback binding is built only when a module is given. Every such row also gives an
        // addressing, which is why the ! is used.
        var feedback = module is null ? null : new TrackFeedbackBinding(module, 5, false, 1, addressing!);
        var element = new TrackElement(Guid.NewGuid(), Guid.NewGuid(), type, 1, 1, 0, width, 2, 1, 0, null, null, null,
            new TrackElementConfiguration(Variant: variant, Feedback: feedback), DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);
        if (valid) element.Validate();
        else Assert.Throws<ContentValidationException>(() => element.Validate());
    }

    [Theory]
    [InlineData(TurnoutType.ThreeWay, 2, true)]
    [InlineData(TurnoutType.ThreeWay, 2, false, true)]
    [InlineData(TurnoutType.DoubleSlipSingleMotor, 2, false)]
    public void Turnout_needs_one_distinct_output_combination_per_position(TurnoutType turnout, int addressCount, bool valid, bool repeatCombination = false)
    {
        // Index i yields the address pair (i, i + 1), so two addresses give (0, 1) and (1, 2).
        var addresses = Enumerable.Range(0, addressCount).Select(i => new AccessoryAddress(i, i + 1)).ToArray();
        // Each entry gives the closed state of outputs 1 and 2 for one position. With
        // repeatCombination, the third position repeats the first, (true, true), and validation
        // must refuse the duplicate.
        var combinations = new[] { (true, true), (false, true), repeatCombination ? (true, true) : (true, false) };
        // Mapping i takes combination i, in the order AccessoryPositions.Allowed returns the
        // positions.
        var mappings = AccessoryPositions.Allowed(AccessoryType.Turnout, turnout, 2).Select((position, i) => new AccessoryStateDigitalMapping(
            AccessoryPositions.Key(position),
            [new DigitalOutputCommand(1, combinations[i].Item1), new DigitalOutputCommand(2, combinations[i].Item2)])).ToArray();
        var data = new AccessoryData("W1", "", "", AccessoryType.Turnout, turnout, addresses, StateMappings: mappings);
        // Validate returns the data with its mappings keyed straight, diverging-left and
        // diverging-right, in that order.
        if (valid) Assert.Equal(["straight", "diverging-left", "diverging-right"], data.Validate().StateMappings!.Select(m => m.State));
        else Assert.Throws<ContentValidationException>(() => data.Validate());
    }

    [Theory]
    [InlineData(DigitalSystemRole.LocomotiveControl | DigitalSystemRole.Feedback, true)]
    [InlineData(DigitalSystemRole.None, false)]
    [InlineData((DigitalSystemRole)16, false)]
    public void Setup_system_roles(DigitalSystemRole roles, bool valid)
    {
        var system = new DigitalSystem(Guid.NewGuid(), new ContentMetadata("Z21", "z21", ""), "z21-lan", Guid.NewGuid(), true, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);
        var value = new SetupDigitalSystem(Guid.NewGuid(), system, roles);
        if (valid) value.Validate();
        else Assert.Throws<ContentValidationException>(() => value.Validate());
    }
}
