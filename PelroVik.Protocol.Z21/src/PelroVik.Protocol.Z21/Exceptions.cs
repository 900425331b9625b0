/*
 * Exception that carries only a message, for Z21 protocol errors.
 */
namespace PelroVik.Protocol.Z21;

public sealed class Z21ProtocolException : Exception
{
    public Z21ProtocolException(string message) : base(message)
    {
    }
}
