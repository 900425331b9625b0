/*
 * Pairs a command's acceptance result with a task that later yields its outcome.
 */
using System.Threading.Tasks;
using PelroVik.Contracts;

namespace PelroVik.Server.Runtime;

public sealed record AccessoryCommandTicket(
    ControlCommandResult Accepted,
    Task<AccessoryCommandOutcome> Completion
);
