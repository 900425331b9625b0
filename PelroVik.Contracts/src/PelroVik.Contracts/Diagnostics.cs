/*
 * Records carry diagnostics snapshots: one for a running component and its log buffer, one for a
 * client's connection state at PolledAt, and one for whether feedback input and output are
 * available.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PelroVik.Contracts;

/// <summary>
/// The three log fields default to null, so a component without a log buffer can leave them unset.
/// </summary>
public sealed record ComponentDiagnosticsSnapshot(
    string Component,
    string Platform,
    string MachineName,
    string ProcessName,
    DateTimeOffset StartedAt,
    TimeSpan Uptime,
    int? LogEntryLimit = null,
    long? TotalLogEntryCount = null,
    bool? LogEntriesTruncated = null);

public sealed record ClientStatusSnapshot(
    bool Connected,
    string ServerUrl,
    long? Revision,
    string? Error,
    bool ConfigurationLoaded,
    bool ConnectionInProgress,
    DateTimeOffset? LastConnectedAt,
    DateTimeOffset? LastErrorAt,
    int? Reconnections,
    DateTimeOffset PolledAt);

public sealed record FeedbackDiagnosticsSnapshot(
    bool Enabled,
    bool InputAvailable,
    bool OutputAvailable,
    string? Error);
