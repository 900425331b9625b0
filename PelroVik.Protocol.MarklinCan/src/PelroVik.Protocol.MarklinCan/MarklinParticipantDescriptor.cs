using System;
using System.Text;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Decoded Märklin participant descriptor from STATUS_DATA.
/// </summary>
/// <param name="MeasurementChannels">Measurement-data channel count.</param>
/// <param name="ConfigurationChannels">Configuration channel count.</param>
/// <param name="SerialNumber">Device serial number.</param>
/// <param name="ArticleNumber">Article number.</param>
/// <param name="Name">Device name.</param>
public sealed record MarklinParticipantDescriptor(
	byte MeasurementChannels,
	byte ConfigurationChannels,
	uint SerialNumber,
	string ArticleNumber,
	string Name)
{
	/// <summary>
	/// Parses the participant status-data payload.
	/// </summary>
	/// <param name="content">Status-data content.</param>
	/// <returns>Decoded descriptor.</returns>
	public static MarklinParticipantDescriptor Parse(ReadOnlySpan<byte> content)
	{
		// Bytes 0 to 7 hold the two channel counts and the serial number, and bytes 8 to 15 hold
		// the article number. The name may be empty.
		if (content.Length < 16)
		{
			throw new MarklinCanProtocolException("Participant status data is shorter than its fixed fields.");
		}
		var article = Text(content[8..16]);
		if (article.Length == 0)
		{
			throw new MarklinCanProtocolException("Participant status data has no article number.");
		}
		return new MarklinParticipantDescriptor(
			content[0], content[1], MarklinCanBinary.ReadUInt32(content[4..]), article, Text(content[16..]));
	}

	private static string Text(ReadOnlySpan<byte> value)
	{
		// Cuts at the first zero byte so padding after the text is dropped. Without a zero byte
		// the whole span is decoded.
		var terminator = value.IndexOf((byte)0);
		if (terminator >= 0)
		{
			value = value[..terminator];
		}
		return Encoding.UTF8.GetString(value).Trim();
	}
}
