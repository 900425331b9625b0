/*
 * Track panel drawing contracts. The drawing is held as a JSON string with a schema version, and
 * both default to TrackPanelSchematicDefaults values.
 */
namespace PelroVik.Contracts;

public sealed class TrackPanelDrawingDto
{
    public Guid TrackPanelId { get; init; }

    public string JsonSchema { get; init; } = TrackPanelSchematicDefaults.EmptyDrawingJson;

    public int JsonSchemaVersion { get; init; } = TrackPanelSchematicDefaults.SchemaVersion;

    /// <summary>
    /// A fixed note that is serialized with each drawing response unless replaced.
    /// </summary>
    public string JsonSchemaVersionComment { get; init; } = "Increment schemaVersion by one each time the track panel drawing structure changes incompatibly.";
}

public sealed class SaveTrackPanelRequest
{
    public string JsonSchema { get; set; } = TrackPanelSchematicDefaults.EmptyDrawingJson;

    public int JsonSchemaVersion { get; set; } = TrackPanelSchematicDefaults.SchemaVersion;

    /// <summary>
    /// Nullable: omitted Elements stay null, which is distinct from an empty array.
    /// </summary>
    public TrackElementRequest[]? Elements { get; set; }
}
