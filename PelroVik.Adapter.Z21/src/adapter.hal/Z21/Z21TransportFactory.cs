/*
 * Builds a new UDP Z21 transport on every Create call from the configured host, remote port and
 * local port, caching none.
 */
using Microsoft.Extensions.Options;
using PelroVik.Protocol.Z21;

namespace PelroVik.Adapter.Z21;

public sealed class Z21TransportFactory(IOptions<Z21Options> options) : IZ21TransportFactory
{
    IOptions<Z21Options> options = options;

    public IZ21Transport Create()
    {
        return new UdpZ21Transport(this.options.Value.Host, this.options.Value.Port, this.options.Value.LocalPort, 65535);
    }
}
