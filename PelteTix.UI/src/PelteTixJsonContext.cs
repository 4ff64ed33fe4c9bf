using System.Text.Json.Serialization;
using PelteTix.UI.Licensing;
using PelteTix.UI.Session;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI;

// Source-generated JSON context: compile-time serializer metadata, no reflection-based
// serializer needed at runtime.
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(WindowSettings))]
[JsonSerializable(typeof(RecentFiles))]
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
