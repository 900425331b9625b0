/*
 * Locomotive, decoder, function, collection, media, locomotive-database, function-template,
 * throttle, simulator and monitoring contracts. Create and edit calls send the set-based Request
 * classes, and responses return init-only Dtos with Ids and timestamps. Live control uses three
 * parts: a ControlSnapshot holding a WebSocket URL and a relay token, ControlCommandRequest
 * messages naming an action, and LocomotiveRuntimeUpdate partial updates, which
 * ControlCommandResult can also carry. The simulator and monitor types report state and captured
 * frames for diagnostics.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Only Name has a non-null default; the other members stay null when the body omits them.
/// </summary>
public sealed class LocomotiveRequest
{
    public string Name { get; set; } = string.Empty;

    public string? Manufacturer { get; set; }

    public string? Description { get; set; }
    public string? Number { get; set; }
    public Guid? TrackDeviceId { get; set; }
}

public sealed class FavoriteRequest
{
    public bool Favorite { get; set; }
}

public sealed class LocomotiveDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Manufacturer { get; init; }

    public string? Description { get; init; }

    public bool Favorite { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// One page of locomotives; HasMore flags that further items exist beyond this page.
/// </summary>
public sealed class LocomotivePageDto
{
    public IReadOnlyList<LocomotiveDto> Items { get; init; } = [];

    public bool HasMore { get; init; }
}

/// <summary>
/// LocomotiveId is nullable, so a decoder can be described without a locomotive attached.
/// </summary>
public sealed class DecoderRequest
{
    public Guid? LocomotiveId { get; set; }

    public string Manufacturer { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string? SoundProject { get; set; }
}

public sealed class DecoderDto
{
    public Guid Id { get; init; }

    public Guid? LocomotiveId { get; init; }

    public string Manufacturer { get; init; } = string.Empty;

    public string Model { get; init; } = string.Empty;

    public string? SoundProject { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class FunctionRequest
{
    public int Number { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// The byte type limits icon indexes to 0 through 255.
    /// </summary>
    public byte IconIndex { get; set; }

    public bool IsMomentary { get; set; }

    public string? SoundFilePath { get; set; }
}

public sealed class FunctionDto
{
    public Guid Id { get; init; }

    public Guid LocomotiveId { get; init; }

    public int Number { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public byte IconIndex { get; init; }

    public bool IsMomentary { get; init; }

    public string? SoundFilePath { get; init; }
}

public sealed class CollectionRequest
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }
}

public sealed class CollectionDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class MembershipRequest
{
    public string[] TagNames { get; set; } = [];
}

public sealed class MediaDto
{
    public Guid Id { get; init; }

    public Guid LocomotiveId { get; init; }

    public string Name { get; init; } = string.Empty;

    public string OriginalFilename { get; init; } = string.Empty;

    public string Extension { get; init; } = string.Empty;

    public string MimeType { get; init; } = string.Empty;

    public long FileSize { get; init; }

    public string Sha256Checksum { get; init; } = string.Empty;

    public string DownloadUrl { get; init; } = string.Empty;

    public DateTimeOffset UploadedAt { get; init; }
}

/// <summary>
/// Three per-kind maximum sizes plus a whole-request maximum, each kind paired by name with its
/// list of file extensions.
/// </summary>
public sealed class MediaLimitsDto
{
    public long MaximumImageSize { get; init; }

    public long MaximumSoundSize { get; init; }

    public long MaximumDocumentSize { get; init; }

    public long MaximumRequestSize { get; init; }

    public IReadOnlyList<string> ImageExtensions { get; init; } = [];

    public IReadOnlyList<string> SoundExtensions { get; init; } = [];

    public IReadOnlyList<string> DocumentExtensions { get; init; } = [];
}

/// <summary>
/// Apart from ImageId and Category, every field is an optional string that stays null when omitted;
/// IncludeMetadata is a separate switch.
/// </summary>
public sealed class LocomotiveDatabaseImageRequest
{
    public string ImageId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? AssetGroup { get; set; }

    public bool IncludeMetadata { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Number { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelType { get; set; }
    public string? Gauge { get; set; }
    public string? PowerType { get; set; }
    public string? Era { get; set; }
    public string? PictureUrl { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourceHash { get; set; }
    /// <summary>
    /// File bytes as Base64 text, which grows by a third: a 3,000,000-byte image becomes 4,000,000
    /// characters.
    /// </summary>
    public string? FileContentBase64 { get; set; }
    public string? FileName { get; set; }
    public string? MimeType { get; set; }
}

public sealed class LocomotiveDatabaseImageDto
{
    public Guid MediaId { get; init; }

    public Guid LocomotiveId { get; init; }

    public string SourceUrl { get; init; } = string.Empty;

    public string SourceFilename { get; init; } = string.Empty;

    public string SourceHash { get; init; } = string.Empty;

    public string Extension { get; init; } = string.Empty;

    public string MimeType { get; init; } = string.Empty;

    public long FileSize { get; init; }

    public DateTimeOffset ImportedAt { get; init; }
}

/// <summary>
/// Facet arrays pair each distinct value with its Count, and all arrays default to empty.
/// </summary>
public sealed class LocomotiveDatabaseSearchDto
{
    public string? Category { get; init; }

    public DateTimeOffset? RetrievedAt { get; init; }

    public string[] Tags { get; init; } = [];

    public LocomotiveDatabaseFacetDto[] Manufacturers { get; init; } = [];

    public LocomotiveDatabaseFacetDto[] ModelTypes { get; init; } = [];

    public LocomotiveDatabaseFacetDto[] Gauges { get; init; } = [];

    public LocomotiveDatabaseFacetDto[] PowerTypes { get; init; } = [];

    public LocomotiveDatabaseFacetDto[] Eras { get; init; } = [];

    public LocomotiveDatabaseFacetDto[] AssetGroups { get; init; } = [];
}

public sealed class LocomotiveDatabaseFacetDto
{
    public string Value { get; init; } = string.Empty;

    public int Count { get; init; }
}

public sealed class FunctionTemplateRequest
{
    public int Number { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public bool IsMomentary { get; set; }

    public string? SoundFilePath { get; set; }
}

public sealed class FunctionTemplateDto
{
    public Guid Id { get; init; }

    public int Number { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public string? Icon { get; init; }

    public bool IsMomentary { get; init; }

    public string? SoundFilePath { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class ApplyFunctionTemplateRequest
{
    public Guid FunctionTemplateId { get; set; }
}

/// <summary>
/// Both strings are required, so System.Text.Json fails to deserialize a body that lacks either
/// one.
/// </summary>
public sealed class ControlSnapshot
{
    public required string DirectWebSocketUrl { get; init; }

    public required string RelayToken { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>
/// Partial update with set accessors, unlike the init-only accessory update. A null member is
/// absent from the update.
/// </summary>
public sealed class LocomotiveRuntimeUpdate
{
    public bool? TracksPower { get; set; }

    public double? TargetSpeedKilometersPerHour { get; set; }

    public double? MeasuredSpeedKilometersPerHour { get; set; }

    public bool? DrivingForwards { get; set; }

    public double? BatteryVoltageVolts { get; set; }

    public byte? TemperatureDegreesCelsius { get; set; }

    public bool? Connected { get; set; }

    public uint? ConnectionOwnerClientId { get; set; }

    public bool? ConnectionPrimary { get; set; }

    /// <summary>
    /// String is the same type as string. A null status counts as no change in HasChanges, while an
    /// empty string counts as a change.
    /// </summary>
    public String? ConnectionStatus { get; set; }

    public bool? ObservedFunctionValid { get; set; }

    public ulong? ObservedFunctions { get; set; }

    public long ChangedAtTicks { get; set; }

    /// <summary>
    /// ChangedAtTicks is left out, so an update holding only a timestamp is empty. Connected =
    /// false alone is enough to make this true.
    /// </summary>
    public bool HasChanges =>
        TracksPower.HasValue
        || TargetSpeedKilometersPerHour.HasValue
        || MeasuredSpeedKilometersPerHour.HasValue
        || DrivingForwards.HasValue
        || BatteryVoltageVolts.HasValue
        || TemperatureDegreesCelsius.HasValue
        || Connected.HasValue
        || ConnectionOwnerClientId.HasValue
        || ConnectionPrimary.HasValue
        || ConnectionStatus != null
        || ObservedFunctionValid.HasValue
        || ObservedFunctions.HasValue;
}

/// <summary>
/// Action is required; the other members are optional arguments. Payload, as a byte[], travels in
/// JSON as a Base64 string.
/// </summary>
public sealed class ControlCommandRequest
{
    public required string Action { get; init; }

    public bool? Value { get; init; }

    public double? KilometersPerHour { get; init; }

    public int? FunctionNumber { get; init; }

    public int? Step { get; init; }

    public byte[]? Payload { get; init; }
}

public sealed class ControlCommandResult
{
    public LocomotiveRuntimeUpdate? Update { get; init; }

    public byte[]? Payload { get; init; }
}

/// <summary>
/// Media and Functions are required, but each part has its own error string. An instance can
/// therefore hold loaded media and functions with ControlError set and Snapshot null.
/// </summary>
public sealed class ThrottleWorkspaceData
{
    public required MediaDto[] Media { get; init; }

    public required FunctionDto[] Functions { get; init; }

    public ControlSnapshot? Snapshot { get; init; }

    public string? ImageError { get; init; }

    public string? FunctionError { get; init; }
    public string? ControlError { get; init; }
}

public sealed class SimulatorExternalState
{
    public bool FeedbackEnabled { get; init; }

    public SimulatorAccessoryState[] Accessories { get; init; } = [];
}

/// <summary>
/// FeedbackOccupied has a set accessor and can change after construction, while the other members
/// stay fixed. Null leaves occupancy unreported.
/// </summary>
public sealed class SimulatorAccessoryState
{
    public Guid AccessoryId { get; init; }

    public byte TapeState { get; init; }

    public bool? FeedbackOccupied { get; set; }

    public SimulatorAccessoryFailure[] Failures { get; init; } = [];
}

public sealed class SimulatorAccessoryFailure
{
    public Guid Id { get; init; }

    public string MalfunctionType { get; init; } = string.Empty;

    public string Direction { get; init; } = string.Empty;

    public byte Parameter { get; init; }

    public Guid? DigitalSystemId { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}

public sealed class MonitorSnapshot
{
    public bool Enabled { get; init; }

    public bool Paused { get; init; }

    public int BufferSize { get; init; }

    public int Count { get; init; }

    public long NextId { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>
/// Frames defaults to empty, so an export with nothing captured still serializes as an empty array.
/// </summary>
public sealed class MonitorExport
{
    public int BufferSize { get; init; }

    public DateTimeOffset ExportedAt { get; init; }

    public MonitoringTransportFrame[] Frames { get; init; } = [];
}

public sealed class ClientStatusSnapshot
{
    public Guid MainSessionId { get; init; }

    public int MainConnections { get; init; }
}

/// <summary>
/// Gateway defaults to a new snapshot, while Control, Internet and Master are nullable and may be
/// absent.
/// </summary>
public sealed class ComponentDiagnosticsSnapshot
{
    public MonitorSnapshot Gateway { get; init; } = new();

    public MonitorSnapshot? Control { get; init; }

    public MonitorSnapshot? Internet { get; init; }

    public MonitorSnapshot? Master { get; init; }
}
