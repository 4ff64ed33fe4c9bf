using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PelteTix.UI.Diagnostics;

/// <summary>
/// Flushes the usage telemetry spools to the licensing server.
/// </summary>
public static class TelemetryClient
{
    internal static string BaseUrl => Environment.GetEnvironmentVariable("PELTETIX_SERVER_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://licensing.product.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Uploads every pending spool file. A spool is deleted once the server accepts it (recorded
    /// or duplicate) or rejects it outright. Any other outcome leaves the file in place for the
    /// next flush and stops the pass. Returns how many records were confirmed.
    /// </summary>
    public static async Task<int> UploadPendingAsync()
    {
        var uploaded = 0;
        foreach (var path in UsageTelemetry.PendingSpools())
        {
            string body;
            try { body = File.ReadAllText(path); }
            catch (Exception) { continue; }

            var outcome = await PostAsync(body);
            // Only accepted records count; rejected spools are still deleted below.
            if (outcome is UploadOutcome.Accepted)
                uploaded++;
            if (outcome is UploadOutcome.Transient)
                break; // Keep the file and stop this round.

            // Reached only for Accepted or Rejected outcomes.
            try { File.Delete(path); }
            catch { /* Delete failed; the next flush will find it again and the server dedupes it. */ }
        }

        return uploaded;
    }

    /// <summary>
    /// Posts one spool body and classifies the reply: recorded or duplicate is accepted,
    /// not_entitled or rejected is a definitive rejection, and anything else, including a
    /// transport error or an unreadable response, is transient.
    /// </summary>
    private static async Task<UploadOutcome> PostAsync(string body)
    {
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync($"{BaseUrl}/api/v1/usage", content);

            // The status field decides the outcome whatever the HTTP status code.
            var json = await response.Content.ReadAsStringAsync();
            // A literal JSON null gives null here; malformed JSON throws and is caught as
            // transient.
            var parsed = JsonSerializer.Deserialize(json, PelteTixJsonContext.Default.UsageUploadResponse);
            if (parsed is null)
                return UploadOutcome.Transient;

            // A missing or unknown status is treated as transient, so the spool is kept.
            return parsed.Status switch
            {
                "recorded" or "duplicate" => UploadOutcome.Accepted,
                "not_entitled" or "rejected" => UploadOutcome.Rejected,
                _ => UploadOutcome.Transient
            };
        }
        catch (Exception)
        {
            // Timeouts after 20 seconds, network failures and parse errors all end up here.
            return UploadOutcome.Transient;
        }
    }

    private enum UploadOutcome
    {
        Accepted,
        Rejected,
        Transient
    }
}
