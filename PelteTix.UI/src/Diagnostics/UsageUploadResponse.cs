using System.Text.Json.Serialization;

namespace PelteTix.UI.Diagnostics;

/// <summary>
/// The fields of the POST /api/v1/usage response that the client maps. status is one of
/// recorded | duplicate | not_entitled | rejected.
/// </summary>
public sealed class UsageUploadResponse
{
    /// <summary>
    /// Only Status decides the upload outcome; TelemetryClient does not read the other fields.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("nextDueUtc")]
    public string? NextDueUtc { get; set; }
}
