/*
 * Carries an optional control snapshot, an optional runtime update and an availability flag; each
 * defaults to null or false.
 */
using PelroVik.Contracts;

namespace PelroVik.Server.Runtime;

public sealed record AccessoryNotification(
    AccessoryControlSnapshot? Snapshot = null,
    AccessoryRuntimeUpdate? Update = null,
    bool Availability = false
);
