/*
 * Declares track plan requests: placed track elements that carry their graphic JSON as a string,
 * the graphic configuration schema with its serialization rules, and the requests to create and
 * activate setups.
 */
using System;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record TrackElementRequest(
    Guid Id,
    string Kind,
    int X,
    int Y,
    int W,
    int H,
    double Rotation,
    string? GraphicJson);

/// <summary>
/// Unknown JSON properties make deserialization throw instead of being dropped. Flex is left out
/// when null, and each label offset is left out when it equals 0, so an offset of 2.5 is written
/// and 0 is not.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TrackGraphicConfiguration(
    string Label = "",
    string Variant = "normal",
    bool ShowLabel = true,
    TrackFeedbackBinding? Feedback = null,
    double? RailScale = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TrackFlexGeometry? Flex = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    double LabelOffsetX = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    double LabelOffsetY = 0);

public sealed record SetupRequest(
    string Name,
    string? Description,
    bool InlineTrackPanelGraphics = false);

public sealed record ActivateSetupRequest(bool AllowConflccts);
