/*
 * Holds a local and a remote endpoint as two immutable strings, compared by value.
 */
namespace PelroVik.Adapter.Z21;

public sealed record EndPointInfo(string Local, string Remote);
