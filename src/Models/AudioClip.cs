/*
 * References to audio clips stored as "audio-clip-…" files in the data folder. A reference
 * carries the audio bytes as Base64 in EmbeddedData only while it travels inside an export;
 * AudioClipService installs it back into a file. SessionAudioSettings wraps a clip that plays in
 * the background during a session run.
 */
using System.Text.Json.Serialization;

namespace ValvoVio.Models;

/// <summary>Verwijzing naar een audiofragment voor een stap, substap of sessie.</summary>
public sealed class AudioClipReference
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>Bare file name in the data folder, always starting with "audio-clip-".</summary>
    [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
    /// <summary>Lengte in seconden.</summary>
    [JsonPropertyName("duration")] public double Duration { get; set; }
    /// <summary>0–1.</summary>
    [JsonPropertyName("volume")] public double Volume { get; set; } = 1;
    /// <summary>Base64 audio, only inside an exported file; null once installed.</summary>
    [JsonPropertyName("embeddedData")] public string? EmbeddedData { get; set; }
}

/// <summary>Achtergrondaudio tijdens een sessie.</summary>
public sealed class SessionAudioSettings
{
    [JsonPropertyName("clip")] public AudioClipReference? Clip { get; set; }
    [JsonPropertyName("loops")] public bool Loops { get; set; } = true;
    /// <summary>0–1; the same default as the playback service uses without settings.</summary>
    [JsonPropertyName("volume")] public double Volume { get; set; } = 0.35;
    /// <summary>Zachter zetten terwijl een stap-fragment speelt.</summary>
    [JsonPropertyName("ducksDuringCues")] public bool DucksDuringCues { get; set; } = true;
}
