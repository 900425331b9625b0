/*
 * Records for railway setups and their track panels. Libraries contain track plans, and track
 * plans contain track panels, linked by LibraryId and TrackPlanId. A panel's drawing is kept as a
 * skin name plus JSON strings. Requests use mutable nullable properties, while the DTOs are
 * init-only with non-null defaults. SetupDto groups track panels, and ActiveSetupResponse pairs
 * the active setup with a lock and the calling client's identity.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Settable nullable properties let a request leave any field out, so an omitted field stays null
/// rather than becoming an empty string.
/// </summary>
public sealed record TrackPanelRequest
{
    public string? Name { get; set; }

    public string? Description { get; set; }
}

public sealed record SetupRequest(string? Name, string? Notes);

/// <summary>
/// SetupId may be null, while InitiatorClientId is always required by the constructor.
/// </summary>
public sealed record ActivateSetupRequest(Guid? SetupId, string InitiatorClientId);

public sealed record LibraryDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = "";

    public string Description { get; init; } = "";

    public int SortOrder { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record TrackPlanDto
{
    public Guid Id { get; init; }

    public Guid LibraryId { get; init; }

    public string Name { get; init; } = "";

    public string Description { get; init; } = "";

    public string Location { get; init; } = "";

    public int SortOrder { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record TrackPanelDto
{
    public Guid Id { get; init; }

    public Guid LibraryId { get; init; }

    public Guid TrackPlanId { get; init; }

    public string Name { get; init; } = "";

    public string Description { get; init; } = "";

    public int SortOrder { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record TrackPanelDrawingDto
{
    public Guid TrackPanelId { get; init; }

    public string Skin { get; init; } = "";

    /// <summary>
    /// Media items and elements are stored as raw JSON text, not typed collections, so consumers
    /// must parse them.
    /// </summary>
    public string MediaItemsJson { get; init; } = "";

    public string ElementsJson { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed record SaveTrackPanelRequest
{
    public string? Skin { get; set; }

    /// <summary>
    /// The elements arrive typed here, while TrackPanelDrawingDto returns them as a single JSON
    /// string.
    /// </summary>
    public TrackElementRequest[]? Elements { get; set; }
}

public sealed record TrackElementRequest
{
    public string? Id { get; set; }

    public string? Type { get; set; }

    public string? Name { get; set; }

    public string? Label { get; set; }

    public string? Group { get; set; }

    public string? Color { get; set; }

    public decimal? X { get; set; }

    public decimal? Y { get; set; }

    public int? Rotation { get; set; }

    public bool? Selected { get; set; }

    /// <summary>
    /// Kept as an unparsed JsonElement, so each element type can carry its own configuration shape
    /// without a fixed schema.
    /// </summary>
    public JsonElement? Config { get; set; }
}

public sealed record SetupDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = "";

    public string Status { get; init; } = "";

    public string Notes { get; init; } = "";

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Both the id list and the full panel array are carried; nothing in the record keeps them in
    /// step.
    /// </summary>
    public IReadOnlyList<Guid> TrackPanelIds { get; init; } = [];

    public TrackPanelDto[] TrackPanels { get; init; } = [];
}

public sealed record ActiveSetupResponse
{
    public SetupDto? Setup { get; init; }

    /// <summary>
    /// Null when no lock is present, just as Setup is null when there is no active setup.
    /// </summary>
    public SetupLockDto? Lock { get; init; }

    public string ClientId { get; init; } = "";

    public bool IsInitiator { get; init; }
}
