/*
 * Describes a complete back-up in two forms. FullBackupSummary holds the counts shown to the user,
 * together with a Dutch confirmation text. FullBackupManifest is the JSON shape of the back-up
 * manifest, with its property names fixed by attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoVio.Services;

/// <summary>The user-facing summary of a complete back-up, shown before restoring it.</summary>
public sealed record FullBackupSummary(
    string CreatedAt, int Sessions, int Clients, int Templates, int IntakeTemplates,
    int Intakes, int NaslagBooks, int Attachments)
{
    /// <summary>
    /// CreatedAt is shown exactly as stored, and the counts have no singular forms, so one session
    /// reads "1 sessies".
    /// </summary>
    public string RestoreMessage =>
        $"Back-up van {CreatedAt}\n\n" +
        $"{Sessions} sessies · {Clients} cliënten\n" +
        $"{Templates} sessiesjablonen · {IntakeTemplates} intakesjablonen\n" +
        $"{Intakes} intakes · {NaslagBooks} naslagboeken\n" +
        $"{Attachments} bijlagen/opnames\n\n" +
        "Alle huidige inhoud wordt vervangen. De licentie en proefperiode veranderen niet.";
}

internal sealed class FullBackupManifest
{
    /// <summary>
    /// Properties missing from the JSON keep these defaults: empty strings, an empty list and zero.
    /// </summary>
    [JsonPropertyName("format")] public string Format { get; set; } = "";
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; }
    [JsonPropertyName("platformFamily")] public string PlatformFamily { get; set; } = "";
    [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("dataFiles")] public List<string> DataFiles { get; set; } = [];
    [JsonPropertyName("attachmentCount")] public int AttachmentCount { get; set; }
}
