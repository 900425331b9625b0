/*
 * Sends adapter messages out one at a time. Locomotive stops, emergency stops and digital-system
 * commands go ahead of everything else. Other locomotive commands take turns with accessory
 * commands, and operation requests go only when both of those queues are empty. Every enqueue
 * releases the semaphore once, and every pass of ReadAsync consumes one release, so the count
 * matches the number of queued messages. Stop commands set sequence barriers, and a queued speed
 * command from the same context with a sequence at or below its barrier is dropped when read.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelroVik.Contracts.Adapter.V1;
namespace PelroVik.Server.Runtime
{
    public sealed class AdapterCommandQueue : IDisposable
    {
        private readonly object gate=new(); private readonly Queue<ServerMessage> priority=new(); private readonly Queue<ServerMessage> ordinary=new();
        private readonly Queue<ServerMessage> accessories=new();
        private readonly Queue<ServerMessage> operations=new();
        /// <summary>
        /// Holds the newest stop per locomotive id. A later stop for the same locomotive replaces
        /// the earlier one, and no shown code removes entries.
        /// </summary>
        private readonly Dictionary<string,(string Context,long Sequence)> speedBarriers=new();
        /// <summary>
        /// The flag is true after a non-accessory message was taken, so the next read prefers
        /// accessories.
        /// </summary>
        private readonly SemaphoreSlim ready=new(0); private bool accessoryTurn;
        private (string Context,long Sequence)? globalSpeedBarrier;
        /// <summary>
        /// Barriers are recorded under the lock, before the message becomes readable.
        /// </summary>
        public void Enqueue(LocomotiveCommand command){lock(gate){if(command.Kind is LocomotiveCommandKind.EmergencyStopLocomotive or LocomotiveCommandKind.StopLocomotive)speedBarriers[command.LocomotiveId]=(command.ContextId,command.Sequence);if(command.Kind==LocomotiveCommandKind.EmergencyStopAll)globalSpeedBarrier=(command.ContextId,command.Sequence);(command.Kind is LocomotiveCommandKind.EmergencyStopLocomotive or LocomotiveCommandKind.StopLocomotive or LocomotiveCommandKind.EmergencyStopAll?priority:ordinary).Enqueue(new ServerMessage{ProtocolVersion=1,LocomotiveCommand=command});ready.Release();}}
        public void EnqueueAccessory(AccessoryCommand command){lock(gate){accessories.Enqueue(new ServerMessage{ProtocolVersion=1,AccessoryCommand=command});ready.Release();}}
        /// <summary>
        /// System commands share the priority queue with stops, in arrival order.
        /// </summary>
        public void EnqueueSystem(DigitalSystemCommand command){lock(gate){priority.Enqueue(new ServerMessage{ProtocolVersion=1,DigitalSystemCommand=command});ready.Release();}}
        public void EnqueueOperation(AdapterOperationRequest request){lock(gate){operations.Enqueue(new ServerMessage{ProtocolVersion=1,AdapterOperationRequest=request});ready.Release();}}
        /// <summary>
        /// When the queue has barrier (ctx A, seq 10) for locomotive L1, a speed command for L1
        /// with ctx A and seq 9 or 10 is dropped and the loop waits again. Seq 11, or any command
        /// from another context, is returned. The global barrier applies to every locomotive in the
        /// same way.
        /// </summary>
        public async Task<ServerMessage> ReadAsync(CancellationToken ct){while(true){await ready.WaitAsync(ct);lock(gate){if(priority.Count>0)return priority.Dequeue();var queue=accessories.Count>0&&(ordinary.Count==0||accessoryTurn)?accessories:ordinary; if(queue.Count==0&&operations.Count>0)return operations.Dequeue();accessoryTurn=ReferenceEquals(queue,ordinary); var message=queue.Dequeue(); if(message.LocomotiveCommand is {Kind:LocomotiveCommandKind.SetLocomotiveSpeed} command&&((speedBarriers.TryGetValue(command.LocomotiveId,out var barrier)&&barrier.Context==command.ContextId&&command.Sequence<=barrier.Sequence)||(globalSpeedBarrier is {} global&&global.Context==command.ContextId&&command.Sequence<=global.Sequence)))continue; return message;}}}
        public void Dispose()=>ready.Dispose();
    }
}
