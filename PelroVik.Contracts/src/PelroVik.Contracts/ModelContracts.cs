/*
 * Holds the track plan, setup and media records, plus one diagnostics snapshot. That snapshot
 * bundles the monitor, client, locomotive, accessory, simulator and mobile states into a single
 * response.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record TrackPlanDto(Guid Id, string Key, string Title);

public sealed record SetupDto(Guid Id, string? Key, string HardwareTemplate, string Title);

/// <summary>
/// The four trailing lists hold MediaDto itself, so the record nests recursively. Each of these
/// lists may be null, unlike the seven catalog lists.
/// </summary>
public sealed record MediaDto(MediaLimitsDto Limits, IReadOnlyList<CatalogEntryDto> Webcores, IReadOnlyList<CatalogEntryDto> Sounds, IReadOnlyList<CatalogEntryDto> Signals, IReadOnlyList<CatalogEntryDto> Libraries, IReadOnlyList<CatalogEntryDto> Decoration, IReadOnlyList<CatalogEntryDto> Sponsorings, IReadOnlyList<MediaDto>? TypeCatalogEntryIds, IReadOnlyList<MediaDto>? BackgroundIds, IReadOnlyList<MediaDto>? WebSetupIds, IReadOnlyList<MediaDto>? Locomotives);

public sealed record FeedbackDiagnosticsSnapshot(MonitorSnapshot Monitor, ClientStatusSnapshot Client, ControlSnapshot Locomotives, AccessoryControlSnapshot Accessories, SimulatorExternalState Simulator, IReadOnlyList<int>? ExternalFeedback, MobileServerSnapshot? Mobile);
