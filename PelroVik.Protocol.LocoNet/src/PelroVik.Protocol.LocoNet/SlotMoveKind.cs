/*
 * Four slot move variants: a plain move, an acquire, and a dispatch get or put.
 */
namespace PelroVik.Protocol.LocoNet;

public enum SlotMoveKind
{
    Move,
    Acquire,
    DispatchGet,
    DispatchPut
}
