/*
 * Reports whether the command with the matching CommandId was accepted.
 */
namespace PelroVik.Contracts;

public sealed record ControlCommandResult(
    Guid CommandId,
    bool Accepted);
