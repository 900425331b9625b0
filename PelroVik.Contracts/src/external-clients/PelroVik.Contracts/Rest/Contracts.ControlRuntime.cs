/*
 * Declares control-runtime records: a digital system command addressed by scope, optional system
 * id and channel; favorite requests; and decoder records with their request.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelroVik.Contracts;

public sealed record DigitalSystemCommandRequest(
    DigitalSystemScope Scope,
    Guid? DigitalSystemId,
    int Channel,
    DigitalSystemCommandKind Command);

/// <summary>
/// Key and Group are required, which by default rejects null, empty and whitespace, and are limited
/// to 80 characters. The property: target puts these attributes on the generated properties.
/// </summary>
public sealed record FavoriteRequest(
    [property: Required, MaxLength(80)]
    string Key,

    [property: Required, MaxLength(80)]
    string Group,
    Guid? LocomotiveId = null,
    int Sordering = 0);

public sealed record DecoderDto(Guid Id, Guid LocomotiveId, Guid DigitalSystemId, int Channel, DateTime WrittenAt);

public sealed record DecoderRequest(
    Guid DigitalSystemId,
    int Channel);
