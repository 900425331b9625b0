/*
 * Request and response records plus an enum naming digital feedback controller kinds.
 */
namespace PelroVik.Contracts;

public sealed record DecoderFunctionOwnerRequest(Guid LocomotiveId, int Function);

/// <summary>
/// Values are explicit, so the default enum value is Unspecified.
/// </summary>
public enum DigitalFeedbackControllerKind
{ Unspecified = 0, Official = 1, Z21Lan = 2, RpsSx = 3, Ecos = 4 }

public sealed record FunctionCatalogConfirmationRequest(
    int ProvisionalSelectionCount, int UnknownTargetCount, string? ConfirmationToken);

public sealed record RollingStockTransferWarningDto(string Kind, string Message, int RowOrdinal);
