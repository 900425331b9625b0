/*
 * Declares records for per-component attempt, success and failure counters, for monitor text
 * entries and their timed export, and for a client's server connection state with its component
 * list; MonitorSnapshot alone has behavior, splitting its text into lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelroVik.Contracts
{
    public sealed record ComponentDiagnosticsSnapshot(
        string Name,
        string State,
        DateTimeOffset? LastSuccessAt,
        DateTimeOffset? LastFailureAt,
        long Attempts,
        long Successes,
        long Failures,
        string LastException,
        string LastMessage,
        string DetailsJson);

    public sealed record MonitorSnapshot(
        bool Enabled,
        DateTimeOffset Utc,
        string Source,
        string Level,
        string Shard,
        string Text)
    {
        /// <summary>
        /// Null Text gives one empty line. Splitting on \n and trimming \r turns "a\r\nb\n" into
        /// ["a", "b", ""], so a trailing newline leaves an empty last entry; a new array is built
        /// on every read.
        /// </summary>
        public string[] LineArray => (Text ?? String.Empty).Split('\n').Select(x => x.TrimEnd('\r')).ToArray();
    }

    public sealed record MonitorExport(DateTimeOffset ExportedAt, IReadOnlyList<MonitorSnapshot> Items);

    public sealed record ClientStatusSnapshot(
        string ClientInstanceId,
        string MachineName,
        DateTimeOffset GeneratedAt,
        bool ServerConnected,
        string ServerState,
        IReadOnlyList<ComponentDiagnosticsSnapshot> Components);
}
