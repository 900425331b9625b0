/*
 * Declares the contract the adapter uses to reach LocoNet: connect, disconnect, write raw bytes
 * and stream received byte chunks. It also defines the priority levels a send can carry and the
 * outcomes a send can report.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Google.Protobuf;
using PelroVik.Adapter.Core;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.IO.Ports;

namespace PelroVik.Adapter.LocoNet;

public interface ILocoNetTransport : IAsyncDisposable
{
    bool IsConnected { get; }
    string Endpoint { get; }
    ValueTask ConnectAsync(CancellationToken cancellationToken);
    ValueTask DisconnectAsync(CancellationToken cancellationToken);
    ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);
    IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The numeric values rank priorities from most urgent (Critical, 0) to least urgent (Coalescable,
/// 3).
/// </summary>
public enum LocoNetSendPriority
{
    Critical = 0,
    High = 1,
    Normal = 2,
    Coalescable = 3,
}

public enum LocoNetSendStatus
{
    Sent = 0,
    Rejected = 1,
    Superseded = 2,
    EchoTimeout = 3,
    LackRejected = 4,
    Disconnected = 5,
    Cancelled = 6,
}
