/*
 * Immutable four-point shape (start, two control points, end), each point stored as X/Y doubles.
 */
namespace PelroVik.Domain;

public sealed record TrackFlexGeometry(
    double StartX,
    double StartY,
    double Control1X,
    double Control1Y,
    double Control2X,
    double Control2Y,
    double EndX,
    double EndY);
