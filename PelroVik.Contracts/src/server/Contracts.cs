/*
 * Records for configuring digital systems and binding locomotives and accessories to them within a
 * setup. DigitalSystemRequest uses nullable settable properties, so an omitted field stays
 * distinct from a zero or empty one. DigitalSystemDto returns non-null defaults instead. The
 * setup-level requests and DTOs link setups, systems, locomotives and accessories by Guid and
 * carry DCC addresses.
 */
namespace PelroVik.Contracts;

public sealed record DigitalSystemRequest
{
    public string? Name { get; set; }

    public string? Kind { get; set; }

    public string? Manufacturer { get; set; }

    public string? Model { get; set; }

    public string? Host { get; set; }

    public int? Port { get; set; }

    public int? CommandStationId { get; set; }

    public string? SerialPort { get; set; }

    /// <summary>
    /// Sent as a string here, but DigitalSystemDto exposes HardPassword only as a bool, so
    /// responses never echo the value.
    /// </summary>
    public string? HardPassword { get; set; }

    public string? ReconnectWhen { get; set; }

    public bool? TryReconnect { get; set; }

    public int? ReconnectDelaySeconds { get; set; }

    public string? ProtocolDialect { get; set; }

    public int? PowerRetention { get; set; }
}

/// <summary>
/// The interval is a non-nullable int, so an omitted value binds as 0.
/// </summary>
public sealed record TurnoutCommandIntervalRequest
{
    public int Milliseconds { get; set; }
}

public sealed record DigitalSystemEnabledRequest
{
    public bool Enabled { get; set; }
}

public sealed record DigitalSystemDto
{
    public Guid Id { get; init; }

    public string Name { get; init; } = "";

    public string Kind { get; init; } = "";

    public string Manufacturer { get; init; } = "";

    public string Model { get; init; } = "";

    public string Host { get; init; } = "";

    public int Port { get; init; }

    public int CommandStationId { get; init; }

    public string SerialPort { get; init; } = "";

    public bool HardPassword { get; init; }

    public string ReconnectWhen { get; init; } = "";

    public bool TryReconnect { get; init; }

    public int ReconnectDelaySeconds { get; init; }

    public string ProtocolDialect { get; init; } = "";

    public int PowerRetention { get; init; }

    /// <summary>
    /// This field has no counterpart in DigitalSystemRequest. TurnoutCommandIntervalRequest carries
    /// a value in the same unit.
    /// </summary>
    public int TurnoutCommandIntervalMilliseconds { get; init; }

    /// <summary>
    /// Null until a connection time has been recorded.
    /// </summary>
    public DateTimeOffset? LastConnectedAt { get; init; }
}

/// <summary>
/// IsPrimary marks one system in the setup's list; the record itself does not stop several from
/// being marked primary.
/// </summary>
public sealed record SetupDigitalSystemRequest(Guid DigitalSystemId, bool IsPrimary);

public sealed record SetupDigitalSystemDto
{
    public Guid Id { get; init; }

    public Guid DigitalSystemId { get; init; }

    public string DigitalSystemName { get; init; } = "";

    public int SortOrder { get; init; }

    public bool IsPrimary { get; init; }
}

/// <summary>
/// Unlike the accessory binding request, this names no DigitalSystemId. The returned DTO still
/// reports one.
/// </summary>
public sealed record LocomotiveDigitalBindingRequest(Guid LocomotiveId, int DccAddress);

public sealed record LocomotiveDigitalBindingDto
{
    public Guid Id { get; init; }

    public Guid SetupId { get; init; }

    public Guid DigitalSystemId { get; init; }

    public string DigitalSystemName { get; init; } = "";

    public Guid LocomotiveId { get; init; }

    public string LocomotiveName { get; init; } = "";

    public int DccAddress { get; init; }

    /// <summary>
    /// MaxSpeed appears only in the DTO, never in the binding request.
    /// </summary>
    public int MaxSpeed { get; init; }
}

public sealed record AccessoryDigitalBindingRequest(Guid AccessoryId, Guid DigitalSystemId, int DccAddress);

public sealed record AccessoryDigitalBindingDto
{
    public Guid Id { get; init; }

    public Guid SetupId { get; init; }

    public Guid DigitalSystemId { get; init; }

    public string DigitalSystemName { get; init; } = "";

    public Guid AccessoryId { get; init; }

    public string AccessoryName { get; init; } = "";

    public int DccAddress { get; init; }
}
