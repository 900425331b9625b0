/*
 * Define the request and response records exchanged for digital systems; the DTO repeats the
 * request fields and adds an identifier plus creation and update timestamps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record DigitalSystemRequest(
    string Name,
    string Slug,
    string? Description,
    string Type,
    Guid AdapterId,
    bool Enabled = true,
    int TurnoutCommandIntervalMs = 100,
    string? ConnectionHost = null,
    int? ConnectionPort = null,
    string? ControlPolicy = null);

public sealed record DigitalSystemDto(
    Guid Id,
    string Name,
    string Slug,
    string? Description,
    string Type,
    Guid AdapterId,
    bool Enabled,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    int TurnoutCommandIntervalMs = 100,
    string? ConnectionHost = null,
    int? ConnectionPort = null,
    string? ControlPolicy = null);

/// <summary>
/// JsonRequired makes deserialization fail when the field is absent, instead of silently yielding
/// 0.
/// </summary>
public sealed record TurnoutCommandIntervalRequest([property: JsonRequired] int TurnoutCommandIntervalMs);

/// <summary>
/// Likewise, a missing Enabled fails rather than reading as false.
/// </summary>
public sealed record DigitalSystemEnabledRequest([property: JsonRequired] bool Enabled);

public sealed record SetupDigitalSystemRequest(
    Guid DigitalSystemId,
    IReadOnlyList<string> Roles,
    int SystemIndex = 1);
