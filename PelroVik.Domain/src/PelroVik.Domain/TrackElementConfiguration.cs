/*
 * Immutable per-element settings where every field has a default; the feedback binding, rail scale
 * and flex geometry stay null when unset.
 */
namespace PelroVik.Domain;

public sealed record TrackElementConfiguration(
    string Label = "",
    string Variant = "normal",
    bool ShowLabel = true,
    TrackFeedbackBinding? Feedback = null,
    double? RailScale = null,
    TrackFlexGeometry? Flex = null,
    double LabelOffsetX = 0,
    double LabelOffsetY = 0);
