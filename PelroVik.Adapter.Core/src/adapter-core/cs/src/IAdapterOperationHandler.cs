/*
 * Contract for handling adapter operation requests, given a callback for emitting adapter messages
 * on connect.
 */
using PelroVik.Contracts.Adapter.V1;

namespace PelroVik.Adapter.Core;

public interface IAdapterOperationHandler
{
    void Connected(Action<AdapterMessage> emit);

    void Disconnected();

    void Handle(AdapterOperationRequest request);
}
