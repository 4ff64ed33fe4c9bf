#nullable enable

namespace PelteTix.UI
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Session.AppSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Session.WindowSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Session.RecentFiles))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.StoredLicenseState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.LicensePayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.ActivateRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.ActivateResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.AcceptTermsRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.AcceptTermsResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.OfflineActivationRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.LicenseCheckRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Licensing.LicenseCheckResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Diagnostics.UsageSessionPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelteTix.UI.Diagnostics.UsageUploadResponse))]
    internal partial class PelteTixJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
