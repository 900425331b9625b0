/*
 * Immutable record that holds a read-only list of collection ids.
 */
namespace PelroVik.Contracts;

public sealed record class MembershipRequest(IReadOnlyList<Guid> CollectionIds);
