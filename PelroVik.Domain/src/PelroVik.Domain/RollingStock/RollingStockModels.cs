/*
 * Defines immutable records for a locomotive's decoder, its functions and its collections, each
 * pairing ids and CreatedAtUtc/UpdatedAtUtc timestamps with a data payload. FunctionData and
 * CollectionData each offer Validate, which throws ContentValidationException on bad input and
 * otherwise returns a copy whose text fields come back from RollingStockValues.Text.
 */
namespace PelroVik.Domain;

/// <summary>Represents locomotive decoder.</summary>
public sealed record LocomotiveDecoder(
    Guid Id,
    Guid LocomotiveId,
    DecoderData Data,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>Represents function data.</summary>
public sealed record FunctionData(
    int FunctionNumber,
    string Name,
    FunctionIconType IconType = FunctionIconType.BuiltIn,
    string IconKey = "generic",
    Guid? CustomIconId = null,
    FunctionMode Mode = FunctionMode.Toggle,
    int SortOrder = 0)
{
    /// <summary>Validates the current operation.</summary>
    public FunctionData Validate()
    {
        // Enum.IsDefined rejects values cast from integers outside the declared members; function
        // number 0 passes, -1 throws.
        if (FunctionNumber < 0 || !Enum.IsDefined(Mode) || !Enum.IsDefined(IconType))
            throw new ContentValidationException("Invalid function number, mode or icon type.");
        ContentMetadata.ValidateSortOrder(SortOrder);
        // A built-in icon must have no custom id and an IconKey equal to some key in
        // RollingStockCatalog.FunctionIcons; the default "generic" key passes only if the catalog
        // lists it.
        if (IconType == FunctionIconType.BuiltIn
            && (CustomIconId is not null
                || !RollingStockCatalog.FunctionIcons.Any(i => i.Key == IconKey)))
        {
            throw new ContentValidationException("Select a built-in function icon.");
        }

        // A custom icon needs a non-empty id and a null IconKey; since IconKey defaults to
        // "generic", callers choosing Custom must pass null explicitly or this throws.
        if (IconType == FunctionIconType.Custom
            && (CustomIconId is null || CustomIconId == Guid.Empty || IconKey is not null))
        {
            throw new ContentValidationException("Select a custom function icon without a built-in key.");
        }

        // Icon checks run before the name is processed; records are immutable, so callers must
        // keep this returned copy rather than the original.
        return this with { Name = RollingStockValues.Text(Name, nameof(Name), 120, true) };
    }
}

/// <summary>Represents locomotive function.</summary>
public sealed record LocomotiveFunction(
    Guid Id,
    Guid LocomotiveId,
    Guid RollingStockLibraryId,
    FunctionData Data,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>Represents collection data.</summary>
public sealed record CollectionData(string Name, string Description = "", int SortOrder = 0)
{
    /// <summary>Validates the current operation.</summary>
    public CollectionData Validate()
    {
        ContentMetadata.ValidateSortOrder(SortOrder);
        // Name and Description go through RollingStockValues.Text with 120 and 2000 as arguments
        // and different final flags; only the returned copy holds the results.
        return this with
        {
            Name = RollingStockValues.Text(Name, nameof(Name), 120, true),
            Description = RollingStockValues.Text(Description, nameof(Description), 2000, false)
        };
    }
}

/// <summary>Represents locomotive collection.</summary>
public sealed record LocomotiveCollection(
    Guid Id,
    Guid RollingStockLibraryId,
    CollectionData Data,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
