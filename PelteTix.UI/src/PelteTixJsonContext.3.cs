using System.Text.Json.Serialization;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Licensing;
using PelteTix.UI.Session;


namespace PelteTix.UI;


[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(WindowSettings))]
[JsonSerializable(typeof(RecentFiles))]
// Licensing flow
[JsonSerializable(typeof(StoredLicenseState))]
[JsonSerializable(typeof(LicensePayload))]
[JsonSerializable(typeof(ActivateRequest))]
[JsonSerializable(typeof(ActivateResponse))]
[JsonSerializable(typeof(AcceptTermsRequest))]
[JsonSerializable(typeof(AcceptTermsResponse))]
[JsonSerializable(typeof(OfflineActivationRequest))]
[JsonSerializable(typeof(LicenseCheckRequest))]
[JsonSerializable(typeof(LicenseCheckResponse))]
[JsonSerializable(typeof(UsageSessionPayload))]
[JsonSerializable(typeof(UsageUploadResponse))]
internal partial class PelteTixJsonContext : JsonSerializerContext
{
}
