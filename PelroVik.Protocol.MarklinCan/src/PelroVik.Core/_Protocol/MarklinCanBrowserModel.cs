using System.Buffers.Binary;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// CAN message priority bits.
/// </summary>
public enum MarklinCanPriority : byte
{
	/// <summary>Highest priority.</summary>
	Critical = 0,

	/// <summary>Feedback and acknowledgements.</summary>
	Feedback = 1,

	/// <summary>Locomotive special messages.</summary>
	LocomotiveStop = 2,

	/// <summary>General commands.</summary>
	Normal = 3,

	/// <summary>Lowest-priority streams.</summary>
	Stream = 4,
}

/// <summary>
/// UDP addressing mode of a network channel.
/// </summary>
public enum MarklinCanNetworkMode
{
	/// <summary>Unicast UDP.</summary>
	Unicast,

	/// <summary>Broadcast UDP.</summary>
	Broadcast,
}

/// <summary>
/// Direction of a frame relative to this endpoint.
/// </summary>
public enum MarklinCanFrameDirection
{
	/// <summary>Frame sent by this endpoint.</summary>
	Transmit,

	/// <summary>Frame received from the remote endpoint.</summary>
	Receive,
}

/// <summary>
/// Station variant inferred from participant identity and observed capabilities.
/// </summary>
public enum MarklinStationVariant
{
	/// <summary>Variant could not be inferred.</summary>
	Unknown,

	/// <summary>Märklin Central Station 2.</summary>
	Cs2,

	/// <summary>Märklin Central Station 3.</summary>
	Cs3,

	/// <summary>Märklin Central Station 3 Plus.</summary>
	Cs3Plus,
}
