/*
 * Records for exporting and importing locomotives. An export names all locomotives or selected
 * ids, and an import carries text content with an overwrite flag. Preview and result both list
 * conflicts with id, profile name and reason.
 */
namespace PelroVik.Contracts;

public sealed record LocomotiveTransferConflictDto(
    Guid LocomotiveId,
    string ProfileName,
    string Reason);

public sealed record LocomotiveTransferExportRequest(
    bool ExportAll,
    IReadOnlyList<Guid>? LocomotiveIds);

public sealed record LocomotiveTransferImportRequest(
    string Content,
    bool Overwrite);

public sealed record LocomotiveTransferPreviewDto(
    int RequestedLocomotives,
    int TransferableLocomotives,
    int ExportableMedia,
    int Conflicts,
    IReadOnlyList<LocomotiveTransferConflictDto> ConflictDetails);

public sealed record LocomotiveTransferResultDto(
    int Imported,
    int Overwritten,
    int Skipped,
    int Conflicts,
    IReadOnlyList<LocomotiveTransferConflictDto> ConflictDetails);
