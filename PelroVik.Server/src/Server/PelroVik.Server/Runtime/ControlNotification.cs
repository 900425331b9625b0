/*
 * Bundles an optional control snapshot, an optional locomotive runtime update and an availability
 * flag into one immutable notification.
 */
using PelroVik.Application;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using System.Threading.Channels;

namespace PelroVik.Server.Runtime;
public sealed record ControlNotification(ControlSnapshot? Snapshot = null, LocomotiveRuntimeUpdate? Update = null, bool Availability = false);
