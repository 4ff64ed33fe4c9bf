using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PelteTix.UI.UpdateCheck;

	/// <summary>
	/// Queries the release manifest and reports the latest published version. One request per
	/// check; <see cref="CheckAsync"/> never throws and bounds its wait with the client's
	/// 10-second timeout.
	/// </summary>
public static class VersionCheckClient
{
    private static string VersionUrl => Environment.GetEnvironmentVariable("PELTETIX_UPDATE_URL") is { Length: > 0 } url ? url : "https://updates.example/bs4/version.json";
    public const string DownloadPageUrl = "https://updates.example/download.asp";

    /// <summary>
    /// Shared static client whose 10-second timeout bounds the whole manifest request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

	/// <summary>
	/// ReleasesNewerThan compares parsed versions, not strings: with current 4.2, releases 4.3 and
	/// 4.10 are kept and 4.10 comes first. Entries with no changes are dropped. Version.Parse in
	/// the ordering cannot throw because the filter kept only parsable versions. CanUpdateInPlace
	/// needs a URL, a positive size and a digest to all be present.
	/// </summary>
	public sealed class VersionCheckResult
	{
		public bool Success { get; set; }
		public string LatestVersion { get; set; } = "";
		public string DownloadUrl { get; set; } = "";
		public string ErrorMessage { get; set; } = "";

		/// <summary>Release notes from the manifest. Empty when the server sends none — callers
		/// must not assume a non-empty list.</summary>
		public List<ReleaseNotes> Releases { get; set; } = new();

		/// <summary>Release notes strictly newer than <paramref name="current"/>, newest first.
		/// Entries whose version does not parse are skipped rather than guessed at.</summary>
		public List<ReleaseNotes> ReleasesNewerThan(Version current) =>
			Releases
				.Where(r => Version.TryParse(r.Version, out var v) && v > current && r.Changes.Count > 0)
				.OrderByDescending(r => Version.Parse(r.Version))
				.ToList();

		/// <summary>URL of the MSI for the release — what an in-place update downloads.
		/// Empty means the running build must fall back to the download page.</summary>
		public string MsiUrl { get; set; } = "";

		/// <summary>Expected size of <see cref="MsiUrl"/>; 0 when unknown. Used to refuse a
		/// truncated download before anything tries to execute it.</summary>
		public long MsiSize { get; set; }

		/// <summary>Hex SHA-256 of the MSI that <see cref="MsiUrl"/> serves, verified client-side
		/// after download.</summary>
		public string MsiSha256 { get; set; } = "";

		/// <summary>True when a release can be installed without leaving the application.</summary>
		public bool CanUpdateInPlace =>
			!string.IsNullOrWhiteSpace(MsiUrl)
			&& MsiSize > 0
			&& !string.IsNullOrWhiteSpace(MsiSha256);
	}

    /// <summary>One published release and the changes it introduced.</summary>
    public sealed class ReleaseNotes
    {
        public string Version { get; set; } = "";
        public string Released { get; set; } = "";
        public List<string> Changes { get; set; } = new();
    }

    public static async Task<VersionCheckResult> CheckAsync()
    {
        try
        {
            // Parse runs inside the try, so a malformed manifest also becomes a failed result
            // instead of an exception.
            string json = await Http.GetStringAsync(VersionUrl);
            return Parse(json);
        }
        catch (Exception ex)
        {
            return new VersionCheckResult
            {
                Success = false,
                ErrorMessage = "Could not reach the update server: " + ex.Message
            };
        }
    }

    public static VersionCheckResult Parse(string json)
    {
        // A literal JSON null yields null and is reported like an empty response. Invalid JSON
        // throws a JsonException to the caller.
        var info = JsonSerializer.Deserialize<VersionInfo>(json, CaseInsensitiveJsonContext.Default.VersionInfo);
        if (info == null || string.IsNullOrWhiteSpace(info.Version))
        {
            return new VersionCheckResult
            {
                Success = false,
                ErrorMessage = "Empty response from the update server."
            };
        }

        return new VersionCheckResult
        {
            Success = true,
            LatestVersion = info.Version,
            DownloadUrl = string.IsNullOrWhiteSpace(info.Url) ? DownloadPageUrl : info.Url,
            MsiUrl = info.Msi ?? "",
            MsiSize = info.MsiSize,
            MsiSha256 = info.MsiSha256 ?? "",
            Releases = ParseReleases(json)
        };
    }

    // Read the version history separately from the update fields, so a malformed notes
    // section can never cost an update its version, URL or checksum.
    private static List<ReleaseNotes> ParseReleases(string json)
    {
        var releases = new List<ReleaseNotes>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing "releases" property, or one that is not an array, simply means there are
            // no notes.
            if (!TryGetProperty(doc.RootElement, "releases", out var arr) ||
                arr.ValueKind != JsonValueKind.Array)
            {
                return releases;
            }

            foreach (var entry in arr.EnumerateArray())
            {
                // Non-object entries are skipped. Entries without a version are dropped below, and
                // blank change lines are discarded while the rest are trimmed.
                if (entry.ValueKind != JsonValueKind.Object) continue;

                var notes = new ReleaseNotes
                {
                    Version = StringProperty(entry, "version"),
                    Released = StringProperty(entry, "released"),
                };

                if (TryGetProperty(entry, "changes", out var changes) &&
                    changes.ValueKind == JsonValueKind.Array)
                {
                    foreach (var c in changes.EnumerateArray())
                    {
                        if (c.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(c.GetString()))
                            notes.Changes.Add(c.GetString()!.Trim());
                    }
                }

                if (notes.Version != "")
                    releases.Add(notes);
            }
        }
        catch (JsonException)
        {
            // Malformed optional section — leave Releases empty rather than failing the check.
        }
        return releases;
    }

    private static bool TryGetProperty(JsonElement element, string name, out JsonElement value)
    {
        // Property names match ignoring case, and the first match wins when names differ only by
        // case.
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static string StringProperty(JsonElement element, string name)
    {
        // Non-string values read as empty, so a numeric "version" drops that entry.
        if (!TryGetProperty(element, name, out var value) || value.ValueKind != JsonValueKind.String)
            return "";
        return (value.GetString() ?? "").Trim();
    }

    // The type name is referenced from CaseInsensitiveJsonContext (source-generated
    // serializer) — keep them in sync.
    internal sealed class VersionInfo
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";

        /// <summary>Absolute URL of the MSI. When omitted, updates stay download-only.</summary>
        public string Msi { get; set; } = "";

        public long MsiSize { get; set; }

        /// <summary>Hex SHA-256 of the MSI served at <see cref="Msi"/>.</summary>
        public string MsiSha256 { get; set; } = "";
    }
}
