using System;
using System.Collections.Generic;
using System.Linq;

namespace PelroVik.Protocol.MarklinCan;

/// <summary>
/// Detects station capabilities from participant identity already known to the caller.
/// </summary>
public static class MarklinStationDetector
{
	/// <summary>
	/// Detects capabilities from participant descriptors and optional prior CONFIG_DATA observation.
	/// </summary>
	/// <param name="participants">Participant descriptors.</param>
	/// <param name="configDataObserved">Whether CONFIG_DATA has been observed.</param>
	/// <param name="hint">Optional explicit variant hint.</param>
	/// <returns>Detected capabilities.</returns>
	public static MarklinStationCapabilities Detect(
		IEnumerable<MarklinCanParticipant> participants,
		bool configDataObserved = false,
		MarklinStationVariant hint = MarklinStationVariant.Unknown)
	{
		// Null article numbers are dropped. Matching ignores case and surrounding whitespace.
		HashSet<string> articles = new(participants
			.Select(value => value.ArticleNumber?.Trim())
			.Where(value => value is not null)!, StringComparer.OrdinalIgnoreCase);
		// An explicit hint overrides article matching. Checks run in this order, so a set holding
		// both 60216 and 60226 yields Cs3Plus.
		var variant = hint != MarklinStationVariant.Unknown
			? hint
			: articles.Contains("60216") ? MarklinStationVariant.Cs3Plus
			: articles.Contains("60226") ? MarklinStationVariant.Cs3
			: articles.Overlaps(["60213", "60214", "60215"]) ? MarklinStationVariant.Cs2
			: MarklinStationVariant.Unknown;
		if (variant == MarklinStationVariant.Unknown)
		{
			return MarklinStationCapabilities.Offline;
		}
		// CS2 is assumed to provide CONFIG_DATA, while other variants need it to have been
		// observed. Roster import follows the same flag.
		var configData = configDataObserved || variant == MarklinStationVariant.Cs2;
		return new MarklinStationCapabilities(
			variant, true, true, true, true, true, true, true, configData, configData);
	}
}
