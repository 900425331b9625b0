/*
 * Contract giving each message its raw frame, routing category and readable summary.
 */
namespace PelroVik.Protocol.LocoNet;

public interface ILocoNetMessage
{
    LocoNetFrame Frame { get; }

    LocoNetMessageCategory Category { get; }

    string Summary { get; }
}
