namespace PelroVik.Protocol.LocoNet;

/// <summary>
/// OPC_INPUT_REP (0xB2): a feedback sensor changed. <c>IN2 = 0,X,I,L,A10..A7</c>.
/// </summary>
/// <param name="Value">The frame of the sensor report.</param>
/// <param name="Address">The public, 1-based sensor address.</param>
/// <param name="Active">Whether the sensor input is active (level L).</param>
/// <param name="High">Whether the report is for the high (even) section of the address pair (bit I).</param>
public sealed record SensorReportMessage(LocoNetFrame Value, int Address, bool Active, bool High)
    : LocoNetMessage(Value, LocoNetMessageCategory.Sensors, $"Sensor {Address} {(Active ? "occupied" : "free")}");
