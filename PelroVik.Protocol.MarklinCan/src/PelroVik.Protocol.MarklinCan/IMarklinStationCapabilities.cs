namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Feature set of a Märklin central unit.
/// </summary>
public interface IMarklinStationCapabilities
{
	/// <summary>
	/// Gets the central-unit generation.
	/// </summary>
	MarklinStationVariant Variant { get; }

	/// <summary>
	/// Gets whether direct locomotive commands are supported.
	/// </summary>
	bool LocomotiveControl { get; }

	/// <summary>
	/// Gets whether MFX discovery and control are supported.
	/// </summary>
	bool Mfx { get; }

	/// <summary>
	/// Gets whether DCC locomotive control is supported.
	/// </summary>
	bool Dcc { get; }

	/// <summary>
	/// Gets whether Motorola locomotive control is supported.
	/// </summary>
	bool Motorola { get; }

	/// <summary>
	/// Gets whether accessory control is supported.
	/// </summary>
	bool AccessoryControl { get; }

	/// <summary>
	/// Gets whether feedback events are supported.
	/// </summary>
	bool Feedback { get; }

	/// <summary>
	/// Gets whether track power status is supported.
	/// </summary>
	bool TrackPower { get; }

	/// <summary>
	/// Gets whether configuration-data access is supported.
	/// </summary>
	bool ConfigData { get; }

	/// <summary>
	/// Gets whether roster import is supported.
	/// </summary>
	bool RosterImport { get; }
}
