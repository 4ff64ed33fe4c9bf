using System.Text.Json.Serialization;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Licensing;

namespace PelteTix.UI;

/// <summary>
/// Source-generated serializer context for PelteTix.UI.
/// </summary>
// Session settings
[JsonSerializable(typeof(global::PelteTix.UI.Session.AppSettings))]
[JsonSerializable(typeof(global::PelteTix.UI.Session.WindowSettings))]
[JsonSerializable(typeof(global::PelteTix.UI.Session.RecentFiles))]
// Licensing
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.StoredLicenseState))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.LicensePayload))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.ActivateRequest))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.ActivateResponse))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.AcceptTermsRequest))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.AcceptTermsResponse))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.OfflineActivationRequest))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.LicenseCheckRequest))]
[JsonSerializable(typeof(global::PelteTix.UI.Licensing.LicenseCheckResponse))]
    // Diagnostics / analytics
    [JsonSerializable(typeof(global::PelteTix.UI.Diagnostics.UsageSessionPayload))]
    [JsonSerializable(typeof(global::PelteTix.UI.Diagnostics.UsageUploadResponse))]
internal partial class PelteTixJsonContext : JsonSerializerContext
{
}
