/*
 * Records describing track panel drawings as they are saved and returned, plus a binding that ties
 * a feedback contact to a hardware module and port by resolving its configured address.
 */
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Disallow makes System.Text.Json reject payloads with properties this record does not declare,
/// instead of silently dropping them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TrackFeedbackBinding(
    string ModuleReference,
    int Port,
    bool Inverted = false,
    int SystemIndex = 1,
    string Addressing = "native")
{
    /// <summary>
    /// Valid needs a positive system index and an address FeedbackAddress can resolve; the resolved
    /// values are discarded here.
    /// </summary>
    public bool IsValid()
        => SystemIndex > 0
           && FeedbackAddress.TryResolve(ModuleReference, Port, Addressing, out _, out _);

    /// <summary>
    /// Compares the resolved module and port, not the raw configured values, against the contact;
    /// an unresolvable address never matches.
    /// </summary>
    public bool Matches(FeedbackPortRuntimeState contact)
        => SystemIndex == contact.SystemIndex
           && FeedbackAddress.TryResolve(ModuleReference, Port, Addressing, out var module, out var hardwarePort)
           && module == contact.ModuleReference
           && hardwarePort == contact.Port;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TrackElementRequest(
    Guid Id,
    string ElementType,
    double X,
    double Y,
    double Rotation = 0,
    double Width = 2,
    double Height = 2,
    int Layer = 1,
    int SortOrder = 0,
    Guid? AccessoryId = null,
    Guid? AccessoryRouteId = null,
    Guid? TargetTrackPanelId = null,
    TrackGraphicConfiguration? Configuration = null);

public sealed record TrackElementDto(TrackElementRequest Data, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc);

public sealed record TrackPanelDrawingDto(
    Guid TrackPanelId,
    Guid TrackPlanId,
    long Revision,
    IReadOnlyList<TrackElementDto> Elements);

public sealed record SaveTrackPanelRequest(
    long ExpectedRevision,
    IReadOnlyList<TrackElementRequest> Elements);
