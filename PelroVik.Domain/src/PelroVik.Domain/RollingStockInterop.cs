/*
 * Records that tie locomotives and accessories to a digital control system, plus reusable function
 * templates. Each Validate checks ranges, throws ContentValidationException on bad input and
 * returns a normalized copy, so callers must keep the returned record.
 */
namespace PelroVik.Domain;

public sealed record LocomotiveDigitalBinding(Guid LocomotiveId, Guid DigitalSystemId, string Protocol, int Address, int? SpeedSteps, string? ExternalReference = null)
{
    public LocomotiveDigitalBinding Validate()
    {
        // A null protocol becomes empty and fails the length check; " DCC " becomes "dcc".
        var protocol = Protocol?.Trim().ToLowerInvariant() ?? "";
        // Protocols allow only ASCII letters, digits and hyphens. Addresses run from 1 to 16383,
        // and speed steps must be absent or one of the listed values.
        if (LocomotiveId == Guid.Empty || DigitalSystemId == Guid.Empty || protocol.Length is < 1 or > 40 || protocol.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-')
            || Address is < 1 or > 16383 || SpeedSteps is not (null or 14 or 27 or 28 or 31 or 128))
            throw new ContentValidationException("Invalid locomotive digital binding.");
        // A blank reference is stored as null rather than an empty string.
        var external = string.IsNullOrWhiteSpace(ExternalReference) ? null : ExternalReference.Trim();
        // References are at most 120 characters, with no control or non-ASCII characters.
        if (external?.Length > 120 || external is not null && external.Any(character => character > 127 || char.IsControl(character)))
            throw new ContentValidationException("Invalid locomotive external reference.");
        return this with { Protocol = protocol, ExternalReference = external };
    }
}

public sealed record DigitalOutputCommand(int Address, bool Closed, bool Active = true);
public sealed record AccessoryStateDigitalMapping(string State, IReadOnlyList<DigitalOutputCommand> OutputCommands);
public sealed record AccessoryDigitalBinding(Guid AccessoryId, Guid DigitalSystemId, IReadOnlyList<AccessoryStateDigitalMapping> StateMappings, string? ExternalReference = null, string Protocol = "dcc")
{
    public AccessoryDigitalBinding Validate()
    {
        // Allows 1 to 32 mappings, each with a non-blank state of at most 40 characters and 1 to
        // 16 commands at addresses 1 to 2048. State names must be distinct under an exact,
        // case-sensitive comparison.
        if (AccessoryId == Guid.Empty || DigitalSystemId == Guid.Empty || StateMappings is null || StateMappings.Count is < 1 or > 32 || StateMappings.Any(mapping => string.IsNullOrWhiteSpace(mapping.State) || mapping.State.Length > 40 || mapping.OutputCommands is null || mapping.OutputCommands.Count is < 1 or > 16 || mapping.OutputCommands.Any(command => command.Address is < 1 or > 2048)) || StateMappings.Select(mapping => mapping.State).Distinct(StringComparer.Ordinal).Count() != StateMappings.Count)
            throw new ContentValidationException("Invalid accessory digital binding.");
        var external = string.IsNullOrWhiteSpace(ExternalReference) ? null : ExternalReference.Trim();
        var protocol = Protocol?.Trim().ToLowerInvariant() ?? "";
        if (external?.Length > 120 || external is not null && external.Any(character => character > 127 || char.IsControl(character)) || protocol.Length is < 1 or > 40 || protocol.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-')) throw new ContentValidationException("Invalid accessory external reference or protocol.");
        // ToArray copies the mapping and command lists, so later changes to the caller's lists
        // don't reach the validated binding.
        return this with { ExternalReference = external, Protocol = protocol, StateMappings = StateMappings.Select(mapping => mapping with { State = mapping.State.Trim(), OutputCommands = mapping.OutputCommands.ToArray() }).ToArray() };
    }
}

public sealed record TemplateFunctionData(int FunctionNumber, string Name, string NameEn = "", string IconKey = "generic", FunctionMode Mode = FunctionMode.Toggle, int SortOrder = 0)
{
    public TemplateFunctionData Validate()
    {
        // Reuses FunctionData's checks with a built-in icon and keeps its validated name.
        var function = new FunctionData(FunctionNumber, Name, FunctionIconType.BuiltIn, IconKey, null, Mode, SortOrder).Validate();
        return this with { Name = function.Name, NameEn = RollingStockValues.Text(NameEn, "NameEn", 120, false) };
    }
    /// <summary>
    /// Uses the English name only when the language is exactly "en" and NameEn is non-empty; "de"
    /// yields Name.
    /// </summary>
    public FunctionData Copy(string language) => new(FunctionNumber, language == "en" && NameEn.Length > 0 ? NameEn : Name, FunctionIconType.BuiltIn, IconKey, null, Mode, SortOrder);
}
