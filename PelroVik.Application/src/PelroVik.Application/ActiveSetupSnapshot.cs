/*
 * Immutable active setup, instance id and change counter.
 */
using PelroVik.Domain;
namespace PelroVik.Application;
public sealed record ActiveSetupSnapshot(ResolvedSetup? Setup,Guid RuntimeId,long Revision);
