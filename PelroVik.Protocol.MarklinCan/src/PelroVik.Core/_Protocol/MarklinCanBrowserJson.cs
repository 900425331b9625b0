using System.Buffers.Binary;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Märklin CAN command numbers.
/// </summary>
public enum MarklinCanCommand : byte
{
	/// <summary>Locomotive, track and station system state.</summary>
	System = 0x00,

	/// <summary>Locomotive discovery.</summary>
	LocomotiveDiscovery = 0x01,

	/// <summary>MFX locomotive registration.</summary>
	MfxBind = 0x02,

	/// <summary>MFX locomotive verification.</summary>
	MfxVerify = 0x03,

	/// <summary>Locomotive speed command.</summary>
	LocomotiveSpeed = 0x04,

	/// <summary>Locomotive direction command.</summary>
	LocomotiveDirection = 0x05,

	/// <summary>Locomotive function command.</summary>
	LocomotiveFunction = 0x06,

	/// <summary>Configuration-value read.</summary>
	ReadConfig = 0x07,

	/// <summary>Configuration-value write.</summary>
	WriteConfig = 0x08,

	/// <summary>Accessory switching command.</summary>
	AccessorySwitch = 0x0b,

	/// <summary>Accessory configuration command.</summary>
	AccessoryConfiguration = 0x0c,

	/// <summary>S88 module polling.</summary>
	S88Polling = 0x10,

	/// <summary>S88 event notification.</summary>
	S88Event = 0x11,

	/// <summary>SX1/Motorola feedback event.</summary>
	Sx1Event = 0x12,

	/// <summary>Ping request or response.</summary>
	Ping = 0x18,

	/// <summary>Device update offer.</summary>
	UpdateOffer = 0x19,

	/// <summary>Read-configuration-data request/response.</summary>
	ReadConfigurationData = 0x1A,

	/// <summary>CAN bootloader command.</summary>
	CanBootloader = 0x1B,

	/// <summary>Track-data bootloader command.</summary>
	TrackBootloader = 0x1C,

	/// <summary>Status-data request, response, completion and error.</summary>
	StatusData = 0x1D,

	/// <summary>CONFIG_DATA item request.</summary>
	ConfigDataRequest = 0x20,

	/// <summary>CONFIG_DATA response, broadcast or data stream.</summary>
	ConfigDataStream = 0x21,

	/// <summary>Connection 6021 system information.</summary>
	Connect6021Stream = 0x22,

	/// <summary>Automated function command.</summary>
	Automation = 0x30,
}

/// <summary>
/// Märklin CAN system subcommands.
/// </summary>
public enum MarklinSystemSubcommand : byte
{
	/// <summary>Global system stop.</summary>
	Stop = 0x00,

	/// <summary>Global system go.</summary>
	Go = 0x01,

	/// <summary>Global system halt.</summary>
	Halt = 0x02,

	/// <summary>Emergency stop for one locomotive.</summary>
	EmergencyStopLocomotive = 0x03,

	/// <summary>End of locomotive cycle.</summary>
	EndLocomotiveCycle = 0x04,

	/// <summary>Locomotive protocol setting.</summary>
	LocomotiveProtocol = 0x05,

	/// <summary>Accessory-switch time setting.</summary>
	AccessorySwitchTime = 0x06,

	/// <summary>MFX fast-read setting.</summary>
	MfxFastRead = 0x07,

	/// <summary>Track-protocol enable setting.</summary>
	EnableTrackProtocols = 0x08,

	/// <summary>MFX registration counter.</summary>
	MfxRegistrationCounter = 0x09,

	/// <summary>Power-overload event.</summary>
	Overload = 0x0a,

	/// <summary>System-status query.</summary>
	Status = 0x0b,

	/// <summary>Device-identifier query.</summary>
	DeviceIdentifier = 0x0c,

	/// <summary>MFX reseek.</summary>
	MfxSeek = 0x30,

	/// <summary>Device reset.</summary>
	Reset = 0x80,
}

/// <summary>
/// Locomotive digital protocol for system subcommand 0x05.
/// </summary>
public enum MarklinLocomotiveProtocol
{
	/// <summary>Unknown or unsupported protocol.</summary>
	Unknown = 0x00,

	/// <summary>Motorola protocol.</summary>
	Motorola = 0x01,

	/// <summary>MFX protocol.</summary>
	Mfx = 0x02,

	/// <summary>DCC protocol.</summary>
	Dcc = 0x03,

	/// <summary>Selectrix protocol.</summary>
	Selectrix = 0x04,
}

/// <summary>
/// Locomotive direction values for command 0x05.
/// </summary>
public enum MarklinLocomotiveDirection : byte
{
	/// <summary>Keep the locomotive's current direction.</summary>
	Keep = 0x00,

	/// <summary>Set forward direction.</summary>
	Forward = 0x01,

	/// <summary>Set reverse direction.</summary>
	Reverse = 0x02,

	/// <summary>Toggle direction.</summary>
	Toggle = 0x03,
}

/// <summary>
/// CONFIG_DATA stream packet direction and role.
/// </summary>
public enum MarklinConfigDataPacketKind
{
	/// <summary>Header of a response stream.</summary>
	ResponseHeader,

	/// <summary>Header of a broadcast stream.</summary>
	BroadcastHeader,

	/// <summary>Data payload in request or response direction.</summary>
	Data,
}
