using System.Text.Json.Serialization;

namespace PelteTix.UI.Licensing;

// The JSON bodies exchanged with the licensing server (and, for OfflineActivationRequest and
// ActivateResponse, carried across an air gap by OfflineActivation).

/// <summary>POST /api/v1/activate. An empty CdKey asks the server to find a purchase made
/// under Email.</summary>
public sealed class ActivateRequest
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("cdKey")] public string CdKey { get; set; } = "";
    [JsonPropertyName("machineId")] public string MachineId { get; set; } = "";
    [JsonPropertyName("machineName")] public string MachineName { get; set; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
}

/// <summary>
/// The server's answer to an activation (or renewal). Status is one of active | pending_email |
/// pending | exceeded | invalid_email | rate_limited, or another word with a Message to show.
/// With "active", License is the exact signed license JSON and Signature its base64 signature.
/// </summary>
public sealed class ActivateResponse
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("license")] public string? License { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
}

/// <summary>POST /api/v1/accept-terms: reports that this install accepted the license
/// agreement.</summary>
public sealed class AcceptTermsRequest
{
    [JsonPropertyName("termsVersion")] public string TermsVersion { get; set; } = "";
    [JsonPropertyName("termsSha256")] public string TermsSha256 { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("installId")] public string InstallId { get; set; } = "";
    [JsonPropertyName("machineId")] public string MachineId { get; set; } = "";
    [JsonPropertyName("machineName")] public string MachineName { get; set; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("osVersion")] public string OsVersion { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("licensed")] public bool Licensed { get; set; }
}

/// <summary>Status "recorded" acknowledges the acceptance.</summary>
public sealed class AcceptTermsResponse
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

/// <summary>The offline activation request, carried as a BSREQ1- block.</summary>
public sealed class OfflineActivationRequest
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("cdKey")] public string CdKey { get; set; } = "";
    [JsonPropertyName("machineId")] public string MachineId { get; set; } = "";
    [JsonPropertyName("machineName")] public string MachineName { get; set; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
    /// <summary>UTC, yyyy-MM-ddTHH:mm:ssZ.</summary>
    [JsonPropertyName("created")] public string Created { get; set; } = "";
    [JsonPropertyName("schema")] public int Schema { get; set; } = OfflineActivation.Schema;
}

/// <summary>POST /api/v1/license-check: only the installation identifier is sent.</summary>
public sealed class LicenseCheckRequest
{
    [JsonPropertyName("installId")] public string InstallId { get; set; } = "";
}

/// <summary>Status is one of active | expired | revoked | unknown.</summary>
public sealed class LicenseCheckResponse
{
    [JsonPropertyName("status")] public string? Status { get; set; }
}

/// <summary>The fields of a signed license's JSON that the UI shows; Core's LicenseGate reads
/// the same names.</summary>
public sealed class LicensePayload
{
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("licenseType")] public string? LicenseType { get; set; }
    /// <summary>ISO 8601 date or date-time, as signed.</summary>
    [JsonPropertyName("expires")] public string? Expires { get; set; }
}
