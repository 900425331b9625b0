using PelroVik.Protocol.MarklinCan;

namespace PelroVik.Adapter.Marklin;

/// <summary>Diagnostic result from a bounded Märklin discovery session.</summary>
public sealed record MarklinConnectionProbe(MarklinStationCapabilities Capabilities,
    IReadOnlyList<MarklinCanParticipant> Participants, IReadOnlyList<MarklinRosterLocomotive> Roster,
    MarklinSystemState SystemState, string LocalEndpoint, string RemoteEndpoint);
