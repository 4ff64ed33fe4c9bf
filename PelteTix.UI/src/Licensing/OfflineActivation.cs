/*
 * Turns an activation request into a prefixed, URL-safe base64 text block, and reads such blocks
 * and returned license blobs back. CreateRequest gathers the trimmed email and key, the machine
 * identity, the assembly version and a UTC timestamp into JSON through the source-generated
 * context, then encodes it after the request prefix. TryReadRequest and TryReadLicense share
 * TryDecode, which strips whitespace and the expected prefix, restores base64 characters and
 * padding, and decodes UTF-8. TryReadLicense also accepts raw JSON that starts with '{'. Malformed
 * base64 or JSON makes the readers return false.
 */
using System.Text;
using System.Text.Json;

namespace PelteTix.UI.Licensing;

/// <summary>
/// Air-gapped activation: the machine shows the buyer a short
/// ASCII block to carry across the gap; the buyer hands back a
/// <c>BSLIC1-</c> blob which is imported here. Pure codec,
/// no network, no UI.
/// </summary>
public static class OfflineActivation
{
    public const string RequestPrefix = "BSREQ1-";
    public const string LicensePrefix = "BSLIC1-";

    /// <summary>
    /// Wire schema version carried in the
    /// <see cref="OfflineActivationRequest.Schema"/> field.
    /// </summary>
    public const int Schema = 1;

    public static string CreateRequest(string email, string cdKey)
    {
        // Null inputs become empty strings, so both fields serialize as strings.
        var req = new OfflineActivationRequest
        {
            Email = email?.Trim() ?? "",
            CdKey = cdKey?.Trim() ?? "",
            MachineId = MachineFingerprint.GetId(),
            MachineName = MachineFingerprint.GetMachineName(),
            AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0",
            Created = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            Schema = Schema,
        };
        string json = JsonSerializer.Serialize(req, PelteTixJsonContext.Default.OfflineActivationRequest);
        return RequestPrefix + Encode(json);
    }

    public static bool TryReadRequest(string blob, out OfflineActivationRequest? request)
    {
        request = null;
        // Fails on blank input, on the other kind's prefix, or on undecodable base64.
        if (!TryDecode(blob, RequestPrefix, out string? json) || json is null)
            return false;
        try
        {
            request = JsonSerializer.Deserialize(json, PelteTixJsonContext.Default.OfflineActivationRequest);
        }
        catch (JsonException)
        {
            return false;
        }
        // A request that parsed but has no MachineId still counts as unreadable.
        return request is not null && !string.IsNullOrEmpty(request.MachineId);
    }

    public static bool TryReadLicense(string blob, out string? licenseJson, out string? signature)
    {
        licenseJson = null;
        signature = null;
        if (string.IsNullOrWhiteSpace(blob)) return false;
        string trimmed = blob.Trim();
        string? json;
        // A blob starting with '{' is taken as the activation response JSON itself, so a pasted
        // response works without the license prefix.
        if (trimmed.StartsWith('{'))
        {
            json = trimmed;
        }
        else if (!TryDecode(trimmed, LicensePrefix, out json) || json is null)
        {
            return false;
        }
        try
        {
            var resp = JsonSerializer.Deserialize(json, PelteTixJsonContext.Default.ActivateResponse);
            if (resp is null) return false;
            licenseJson = resp.License;
            signature = resp.Signature;
        }
        catch (JsonException)
        {
            return false;
        }
        // Both license and signature must be non-empty, so a response missing either one is
        // rejected.
        return !string.IsNullOrEmpty(licenseJson) && !string.IsNullOrEmpty(signature);
    }

    /// <summary>
    /// Example: "{}" is bytes 7B 7D, whose base64 is "e30=" and which is emitted as "e30".
    /// </summary>
    static string Encode(string json)
    {
        // Unpadded URL-safe base64 of the JSON as one unbroken block.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    static bool TryDecode(string blob, string prefix, out string? json)
    {
        json = null;
        if (string.IsNullOrWhiteSpace(blob)) return false;
        var sb = new StringBuilder(blob.Length);
        // Removes every whitespace character, so line breaks or spaces added while carrying the
        // block across still decode.
        foreach (char c in blob) if (!char.IsWhiteSpace(c)) sb.Append(c);
        string s = sb.ToString();
        // The prefix match ignores case. A blob carrying the other kind's prefix is rejected,
        // while a blob with no prefix is decoded as bare base64.
        if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            s = s[prefix.Length..];
        else if (s.StartsWith(RequestPrefix, StringComparison.OrdinalIgnoreCase) ||
                 s.StartsWith(LicensePrefix, StringComparison.OrdinalIgnoreCase))
            return false;
        // Reverses Encode's URL-safe substitutions.
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding Encode trimmed. A length of 10 gives 10 % 4 = 2, so "==" is
        // appended. A remainder of 1 cannot come from any byte count, so it fails.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
            case 1: return false;
        }
        // Encoding.UTF8 replaces invalid bytes rather than throwing, so only bad base64 fails here
        // and the JSON parse judges the text.
        try { json = Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return false; }
        return true;
    }
}
