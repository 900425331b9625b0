/*
 * Holds adapter settings with defaults and a validity check, and separately computes reconnect
 * delays that grow exponentially between a minimum and a maximum.
 */
using System;
namespace PelroVik.Adapter.Core
{
    public sealed class AdapterOptions
    {
        public Guid AdapterId { get; set; }
        public string ServerGrpcUrl { get; set; } = "http://localhost:8082";
        public string DisplayName { get; set; } = "Development Simulator";
        public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan RegistrationTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan ReconnectMinimum { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan ReconnectMaximum { get; set; } = TimeSpan.FromSeconds(30);

        public bool IsValid() => AdapterId != Guid.Empty &&
            Uri.TryCreate(ServerGrpcUrl, UriKind.Absolute, out var endpoint) &&
            endpoint.Scheme is "http" or "https" &&
            !string.IsNullOrWhiteSpace(DisplayName) && DisplayName.Length <= 200 &&
            HeartbeatInterval > TimeSpan.Zero && RegistrationTimeout > TimeSpan.Zero &&
            ReconnectMinimum > TimeSpan.Zero && ReconnectMaximum >= ReconnectMinimum;
    }

    public static class ReconnectBackoff
    {
        /// <summary>
        /// Doubles the minimum per attempt (the attempt count is clamped to 0..30), caps the result
        /// at the maximum, scales it to 75–100% by a jitter clamped to 0..1, then clamps it into
        /// range: with a 1s minimum, a 30s maximum and jitter 0, attempt 3 gives 6s, attempt 5
        /// gives 22.5s, and attempt 0 gives 1s rather than 0.75s.
        /// </summary>
        public static TimeSpan Calculate(int attempt, TimeSpan minimum, TimeSpan maximum, double jitter) =>
            TimeSpan.FromMilliseconds(Math.Clamp(Math.Min(maximum.TotalMilliseconds, minimum.TotalMilliseconds * Math.Pow(2, Math.Clamp(attempt, 0, 30))) * (0.75 + 0.25 * Math.Clamp(jitter, 0, 1)), minimum.TotalMilliseconds, maximum.TotalMilliseconds));
    }
}
