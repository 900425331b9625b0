/*
 * Carries the RailCom state reported for a single port.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

public sealed record RailComRuntimeState(int Port, int Address, string Direction);
