/*
 * Immutable record that bundles an adapter's type, version and capabilities with optional
 * connection settings, which default to null.
 */
using PelroVik.Contracts;
using PelroVik.Contracts.Adapter.V1;

namespace PelroVik.Adapter.Core
{
    public sealed record AdapterIdentity(string AdapterType, string AdapterVersion, AdapterCapabilities Capabilities, AdapterConnectionSettings? Connection = null);
}
