/*
 * Contract for handling accessory commands, given a callback for emitting adapter messages on
 * connect.
 */
using PelroVik.Contracts.Adapter.V1;

namespace PelroVik.Adapter.Core;

public interface IAdapterAccessoryCommandHandler
{
    void Connected(Action<AdapterMessage> emit);

    void Disconnected();

    void Handle(AccessoryCommand command);
}
