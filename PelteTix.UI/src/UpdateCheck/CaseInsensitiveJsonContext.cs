using System.Text.Json.Serialization;

namespace PelteTix.UI.UpdateCheck;

/// <summary>
/// Source-generated serializer for the update manifest, whose property names are matched
/// ignoring case ("version", "msiSha256" and "MsiSha256" all land on the same property).
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(VersionCheckClient.VersionInfo))]
internal partial class CaseInsensitiveJsonContext : JsonSerializerContext
{
}
