/*
 * Lets callers obtain a Z21 transport through Create without constructing a concrete one.
 */
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

public interface IZ21TransportFactory
{
    IZ21Transport Create();
}
