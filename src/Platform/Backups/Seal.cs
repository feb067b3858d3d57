using System.Text.Json.Serialization;

namespace Obdevel.Platform.Backups;

/// <summary>The inner data key, sealed under a password or a recovery key.</summary>
internal sealed class Seal
{
    /// <summary>
    /// The rounds travel with the seal, so changing the constants never stops older backups
    /// opening.
    /// </summary>
    [JsonPropertyName("rounds")] public int Rounds { get; set; }
    [JsonPropertyName("salt")] public byte[] Salt { get; set; } = System.Array.Empty<byte>();
    [JsonPropertyName("box")] public byte[] Box { get; set; } = System.Array.Empty<byte>();
}
