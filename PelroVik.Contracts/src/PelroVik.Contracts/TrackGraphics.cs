using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>Describes TrackGraphicConfiguration.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TrackGraphicConfiguration(
    /// <summary>Gets the Label.</summary>
    string Label = "",
    /// <summary>Gets the Variant.</summary>
    string Variant = "normal",
    /// <summary>Gets the ShowLabel.</summary>
    bool ShowLabel = true,
    /// <summary>Gets the Feedback.</summary>
    TrackFeedbackBinding? Feedback = null,
    /// <summary>Gets the RailScale.</summary>
    double? RailScale = null,
    /// <summary>Gets the Flex geometry.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TrackFlexGeometry? Flex = null,
    /// <summary>Gets the LabelOffsetX.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    double LabelOffsetX = 0,
    /// <summary>Gets the LabelOffsetY.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    double LabelOffsetY = 0);

/// <summary>Describes TrackFlexGeometry.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TrackFlexGeometry(
    /// <summary>Gets the StartX.</summary>
    double StartX,
    /// <summary>Gets the StartY.</summary>
    double StartY,
    /// <summary>Gets the Control1X.</summary>
    double Control1X,
    /// <summary>Gets the Control1Y.</summary>
    double Control1Y,
    /// <summary>Gets the Control2X.</summary>
    double Control2X,
    /// <summary>Gets the Control2Y.</summary>
    double Control2Y,
    /// <summary>Gets the EndX.</summary>
    double EndX,
    /// <summary>Gets the EndY.</summary>
    double EndY);
