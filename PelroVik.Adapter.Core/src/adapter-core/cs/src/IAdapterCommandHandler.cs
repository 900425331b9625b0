/*
 * Contract for handling locomotive commands, given a callback for emitting adapter messages on
 * connect.
 */
using PelroVik.Contracts.Adapter.V1;

namespace PelroVik.Adapter.Core;

public interface IAdapterCommandHandler
{
    void Connected(Action<AdapterMessage> emit);

    void Disconnected();

    void Handle(LocomotiveCommand command);
}
