/*
 * A locomotive candidate for sound logic, with its decoder type and collection memberships.
 */
namespace PelroVik.Contracts;

public sealed record SoundLocomotiveCandidate(
    Guid Id,
    string ProfileName,
    string DecoderType,
    bool HasSoundFunction,
    IReadOnlyList<Guid> CollectionIds);
