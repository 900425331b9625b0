using System.Text;
using System.Text.Json.Serialization;

namespace PelroVik.Contracts;

/// <summary>
/// Editable decoder configuration payload.
/// </summary>
public record DecoderRequest
{
    /// <summary>Decoder manufacturer.</summary>
    [JsonPropertyName("manufacturer")]
    public string Manufacturer { get; set; } = "";

    /// <summary>Decoder model.</summary>
    [JsonPropertyName("model")]
    public string Model { get; set; } = "";

    /// <summary>Decoder protocol, for example DCC.</summary>
    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "unknown";

    /// <summary>Optional decoder address.</summary>
    [JsonPropertyName("address")]
    public int? Address { get; set; }

    /// <summary>Optional speed step configuration.</summary>
    [JsonPropertyName("speedSteps")]
    public int? SpeedSteps { get; set; }

    /// <summary>Free-form notes.</summary>
    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";
}
