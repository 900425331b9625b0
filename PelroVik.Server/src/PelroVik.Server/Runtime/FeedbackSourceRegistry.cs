/*
 * Describes the adapter that supplies each feedback system index.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using PelroVik.Application;
using PelroVik.Infrastructure.MariaDb;
using PelroVik.Domain;
using PelroVik.Contracts;
using AdapterInputPin = PelroVik.Contracts.Adapter.V1.InputPin;

namespace PelroVik.Server.Runtime;

public sealed record FeedbackSourceConfiguration(int SystemIndex, Guid AdapterId, string Name);
