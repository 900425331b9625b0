namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Conservative feature set advertised by a detected Märklin central unit.
/// </summary>
/// <param name="Variant">Detected central-unit generation.</param>
/// <param name="LocomotiveControl">Whether direct locomotive commands are supported.</param>
/// <param name="Mfx">Whether MFX discovery and control are supported.</param>
/// <param name="Dcc">Whether DCC locomotive control is supported.</param>
/// <param name="Motorola">Whether Motorola locomotive control is supported.</param>
/// <param name="AccessoryControl">Whether accessory control is supported.</param>
/// <param name="Feedback">Whether feedback events are supported.</param>
/// <param name="TrackPower">Whether track power status is supported.</param>
/// <param name="ConfigData">Whether configuration-data access is supported.</param>
/// <param name="RosterImport">Whether roster import is supported.</param>
public sealed record MarklinStationCapabilities(
	MarklinStationVariant Variant,
	bool LocomotiveControl,
	bool Mfx,
	bool Dcc,
	bool Motorola,
	bool AccessoryControl,
	bool Feedback,
	bool TrackPower,
	bool ConfigData,
	bool RosterImport)
	: IMarklinStationCapabilities
{
	/// <summary>
	/// Gets the conservative offline/unknown station capability set.
	/// </summary>
	public static MarklinStationCapabilities Offline { get; } = new(
		MarklinStationVariant.Unknown,
		false, false, false, false, false, false, false, false, false);
}
