/*
 * Exposes the current adapter capabilities and raises an event when they change.
 */
using PelroVik.Contracts;

namespace PelroVik.Adapter.Core;

public interface IAdapterCapabilitiesProvider
{
    AdapterCapabilities Current { get; }

    event Action<AdapterCapabilities> Changed;
}
