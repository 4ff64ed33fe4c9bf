using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI.Licensing;

/// <summary>
/// Calls to the licensing server (at <see cref="TelemetryClient.BaseUrl"/>): activation, which
/// also serves renewal, and the report that the license agreement was accepted.
/// </summary>
public static class LicenseClient
{
    /// <summary>The status ActivateAsync answers when the server could not be asked or its reply
    /// could not be read; no other status comes from this side.</summary>
    internal const string ErrorStatus = "error";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>True only when the server reports the acceptance recorded. Transport and parse
    /// failures throw to the caller, which keeps the report pending.</summary>
    public static async Task<bool> AcceptTermsAsync(string installId, string email, bool licensed)
    {
        var request = new AcceptTermsRequest
        {
            TermsVersion = LicenseTerms.Version,
            TermsSha256 = LicenseTerms.Sha256,
            Source = "app",
            InstallId = installId ?? "",
            MachineId = MachineFingerprint.GetId(),
            MachineName = MachineFingerprint.GetMachineName(),
            AppVersion = LicenseAcceptanceGate.CurrentAppVersion,
            OsVersion = RuntimeInformation.OSDescription,
            Email = email ?? "",
            Licensed = licensed,
        };
        string reply = await PostAsync("/api/v1/accept-terms",
            JsonSerializer.Serialize(request, PelteTixJsonContext.Default.AcceptTermsRequest));
        return JsonSerializer.Deserialize(reply, PelteTixJsonContext.Default.AcceptTermsResponse)?.Status == "recorded";
    }

    /// <summary>Never throws: a failed call comes back as status <see cref="ErrorStatus"/> with
    /// the reason in Message.</summary>
    internal static async Task<ActivateResponse> ActivateAsync(ActivateRequest request)
    {
        try
        {
            string reply = await PostAsync("/api/v1/activate",
                JsonSerializer.Serialize(request, PelteTixJsonContext.Default.ActivateRequest));
            return JsonSerializer.Deserialize(reply, PelteTixJsonContext.Default.ActivateResponse)
                ?? new ActivateResponse { Status = ErrorStatus, Message = "The licensing server sent an empty reply." };
        }
        catch (Exception ex)
        {
            return new ActivateResponse { Status = ErrorStatus, Message = "Could not reach the licensing server: " + ex.Message };
        }
    }

    // The reply body is read whatever the HTTP status: the status field decides.
    internal static async Task<string> PostAsync(string path, string json)
    {
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(TelemetryClient.BaseUrl + path, content);
        return await response.Content.ReadAsStringAsync();
    }
}
