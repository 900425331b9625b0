/*
 * Serves the adapter's bidirectional gRPC stream. The first message must be a protocol version 1
 * registration, which the adapter registry answers with a session or a rejection. With a session,
 * the server confirms it and attaches the session to the locomotive, accessory, digital system,
 * feedback and operation registries, whose commands go into a per-connection queue. A reader task
 * then dispatches each incoming payload to its registry, while a writer task drains the queue onto
 * the response stream. When either task ends, cleanup cancels both, detaches the registries,
 * disconnects the session and records the reason.
 */
using Grpc.Core;
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;
using PelroVik.Server.Monitoring;
using PelroVik.Server.Runtime;

namespace PelroVik.Server.Services;

/// <summary>
/// The adapter link: an adapter registers first, then sends its capabilities, heartbeats and observations;
/// the runtime registries' commands for its session are streamed back from its command queue.
/// </summary>
public sealed class AdapterConnectionService(
    AdapterRuntimeRegistry adapters,
    AdapterOperationRegistry operations,
    LocomotiveRuntimeRegistry locomotives,
    AccessoryRuntimeRegistry accessories,
    DigitalSystemRuntimeRegistry digitalSystems,
    FeedbackRuntimeRegistry feedback,
    CommunicationMonitor monitor,
    ILogger<AdapterConnectionService> logger) : AdapterConnection.AdapterConnectionBase
{
    public override async Task Connect(IAsyncStreamReader<AdapterMessage> requestStream, IServerStreamWriter<ServerMessage> responseStream, ServerCallContext context)
    {
        var cancellationToken = context.CancellationToken;
        // A stream that ends before any message simply returns, without a monitor entry.
        if (!await requestStream.MoveNext(cancellationToken)) return;
        var first = requestStream.Current;
        // Only a version 1 Register payload opens a link. Anything else gets one rejection, and
        // the call ends.
        if (first.ProtocolVersion != 1 || first.PayloadCase != AdapterMessage.PayloadOneofCase.Register)
        {
            await responseStream.WriteAsync(Rejected("The first message must be a protocol version 1 registration."), cancellationToken);
            return;
        }
        var registration = adapters.Register(first.Register);
        // The monitor system id is derived from the adapter id, so every link of the same adapter
        // records under one id.
        var link = new Link("adapter:" + first.Register.AdapterId, first.Register.DisplayName, monitor);
        if (registration.Session is not { } session)
        {
            logger.LogWarning("Adapter registration rejected: {Reason}", registration.Rejection);
            link.Record("in", first, "rejected: " + registration.Rejection);
            await responseStream.WriteAsync(Rejected(registration.Rejection ?? "Registration rejected."), cancellationToken);
            return;
        }
        link.Record("in", first, "ok");

        // The queue and the linked token source belong to this call and are disposed when it
        // returns.
        using var queue = new AdapterCommandQueue();
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This is the default reason for when the adapter ends its stream. Cancellation of the
        // call and IOException report "Connection lost" without the error flag; any other
        // exception sets the flag and names the exception type.
        var reason = "Adapter closed the connection";
        var error = false;
        Task? writer = null;
        try
        {
            var accepted = new ServerMessage { ProtocolVersion = 1, RegistrationAccepted = new() { SessionId = session.SessionId.ToString() } };
            await responseStream.WriteAsync(accepted, cancellationToken);
            link.Record("out", accepted, "ok");
            locomotives.Attach(session, queue.Enqueue);
            accessories.Attach(session, queue.EnqueueAccessory);
            digitalSystems.Attach(session, queue.EnqueueSystem);
            feedback.Attach(session);
            operations.Attach(session, queue.EnqueueOperation);
            // The writer starts only after the acceptance is written, so the acceptance is always
            // the first server message. Commands queued by the attach calls wait until then.
            writer = WriteAsync(queue, responseStream, link, connection.Token);
            var reader = ReadAsync(session, requestStream, link, connection.Token);
            // Whichever task ends first ends the link. A faulted writer rethrows here through the
            // await.
            await Task.WhenAny(reader, writer);
            if (writer.IsCompleted) await writer;
            // A null reader result means the adapter completed its stream, and the default reason
            // stays.
            if (await reader is { } ended) (reason, error) = ended;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { reason = "Connection lost"; }
        catch (IOException) { reason = "Connection lost"; }
        catch (Exception exception)
        {
            (reason, error) = ($"Adapter link failed ({exception.GetType().Name})", true);
            logger.LogWarning("Adapter {AdapterId} link failed ({ErrorType})", session.AdapterId, exception.GetType().Name);
        }
        finally
        {
            // Cancelling the linked token stops both the reader and the writer. The writer is
            // awaited with its exception swallowed, so the cleanup below always runs.
            await connection.CancelAsync();
            if (writer is not null) try { await writer; } catch (Exception) { }
            // Registries are detached in the reverse of their attach order. The session is
            // disconnected last, before the final monitor entry.
            operations.Detach(session);
            feedback.Detach(session);
            digitalSystems.Detach(session);
            accessories.Detach(session);
            locomotives.Detach(session);
            adapters.Disconnect(session, reason, error);
            link.Monitor.Record(link.SystemId, link.Name, Channel, "in", "Disconnected", session.SessionId.ToString(), error ? "error: " + reason : reason);
        }
    }

    private async Task<(string Reason, bool Error)?> ReadAsync(AdapterSession session, IAsyncStreamReader<AdapterMessage> requestStream, Link link, CancellationToken cancellationToken)
    {
        while (await requestStream.MoveNext(cancellationToken))
        {
            var message = requestStream.Current;
            if (message.ProtocolVersion != 1) return ("Unsupported adapter protocol version", true);
            // Maps each payload to true (accepted), false (rejected) or null (session no longer
            // active). Capabilities and heartbeats give null when the adapter registry refuses
            // them, other registries' results pass through as returned, and unknown payloads are
            // rejected.
            var accepted = message.PayloadCase switch
            {
                AdapterMessage.PayloadOneofCase.Capabilities => adapters.SetCapabilities(session, ToContract(message.Capabilities)) ? true : (bool?)null,
                AdapterMessage.PayloadOneofCase.Heartbeat => adapters.Heartbeat(session) ? true : null,
                AdapterMessage.PayloadOneofCase.HardwareConnectionChanged => Hardware(session, message.HardwareConnectionChanged),
                AdapterMessage.PayloadOneofCase.LocomotiveStateChanged or AdapterMessage.PayloadOneofCase.LocomotiveFunctionChanged or
                    AdapterMessage.PayloadOneofCase.EmergencyStopStateChanged or AdapterMessage.PayloadOneofCase.FullStateSnapshot or
                    AdapterMessage.PayloadOneofCase.LocomotiveCommandFailed => locomotives.Observe(session, message),
                AdapterMessage.PayloadOneofCase.ExternalLocomotiveCommand => locomotives.ApplyExternal(session, message.ExternalLocomotiveCommand),
                AdapterMessage.PayloadOneofCase.AccessoryStateChanged or AdapterMessage.PayloadOneofCase.AccessoryFullStateSnapshot or
                    AdapterMessage.PayloadOneofCase.AccessoryCommandFailed => accessories.Observe(session, message),
                AdapterMessage.PayloadOneofCase.ExternalAccessoryCommand => accessories.ApplyExternal(session, message.ExternalAccessoryCommand),
                AdapterMessage.PayloadOneofCase.DigitalSystemStateChanged => digitalSystems.Observe(session, message.DigitalSystemStateChanged),
                AdapterMessage.PayloadOneofCase.ExternalDigitalSystemCommand => digitalSystems.ApplyExternal(session, message.ExternalDigitalSystemCommand),
                AdapterMessage.PayloadOneofCase.FeedbackStateChanged or AdapterMessage.PayloadOneofCase.FeedbackFullStateSnapshot => feedback.Observe(session, message),
                AdapterMessage.PayloadOneofCase.AdapterOperationResult => operations.Observe(session, message.AdapterOperationResult),
                _ => false,
            };
            // Heartbeats only refresh the adapter status; they are not recorded in the monitor.
            if (message.PayloadCase != AdapterMessage.PayloadOneofCase.Heartbeat || accepted != true)
                link.Record("in", message, accepted == true ? "ok" : "rejected");
            // A session that is no longer active (heartbeat timeout, replaced) ends the stream.
            if (accepted is null) return ("Adapter session is no longer active", false);
            // A rejected message is only logged; the loop continues and the link stays open.
            if (accepted == false)
                logger.LogWarning("Adapter {AdapterId} message {Payload} was rejected", session.AdapterId, message.PayloadCase);
        }
        // Reached when the adapter completes its request stream.
        return null;
    }

    private bool? Hardware(AdapterSession session, HardwareConnectionObservation observation)
    {
        // If the adapter registry refuses the status, no other registry is told. Returning false,
        // not null, keeps the link open.
        if (!adapters.SetHardwareStatus(session, observation)) return false;
        locomotives.SetHardwareAvailability(session, observation.Available);
        accessories.SetHardwareAvailability(session, observation.Available);
        digitalSystems.SetHardwareAvailability(session, observation.Available);
        feedback.SetHardwareAvailability(session, observation.Available);
        return true;
    }

    private static async Task WriteAsync(AdapterCommandQueue queue, IServerStreamWriter<ServerMessage> responseStream, Link link, CancellationToken cancellationToken)
    {
        while (true)
        {
            // Waits until a command arrives or the token is cancelled. The loop ends only by an
            // exception, which ends the link.
            var message = await queue.ReadAsync(cancellationToken);
            await responseStream.WriteAsync(message, cancellationToken);
            link.Record("out", message, "ok");
        }
    }

    public const string Channel = "gRPC";

    private sealed record Link(string SystemId, string Name, CommunicationMonitor Monitor)
    {
        /// <summary>
        /// Each message is recorded with its payload case as the operation and its full text form
        /// as the payload.
        /// </summary>
        public void Record(string direction, AdapterMessage message, string outcome) =>
            Monitor.Record(SystemId, Name, Channel, direction, message.PayloadCase.ToString(), null, outcome, message.ToString());

        public void Record(string direction, ServerMessage message, string outcome) =>
            Monitor.Record(SystemId, Name, Channel, direction, message.PayloadCase.ToString(), null, outcome, message.ToString());
    }

    private static ServerMessage Rejected(string reason) => new() { ProtocolVersion = 1, RegistrationRejected = new() { Reason = reason } };

    /// <summary>
    /// Copies each capability field directly into the contract record.
    /// </summary>
    private static AdapterCapabilities ToContract(Capabilities value) => new(
        value.LocomotiveControl,
        value.AccessoryControl,
        value.Feedback,
        value.TrackPower,
        value.ControlProtocolVersion,
        value.AccessoryProtocolVersion,
        value.SystemProtocolVersion,
        value.RollingStockImport,
        value.DiagnosticsProtocolVersion,
        value.EmergencyStop,
        value.Programming,
        value.RailCom,
        value.LocoNetGateway,
        value.CanFeedback);
}
