using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelteTix.Core;

/// <summary>A license as loaded from the activation store: the exact JSON that was
/// signed, plus its base64 signature. <c>LicenseJson</c> is the signed payload - it must
/// always be this exact string and never a re-serialised copy, because re-serialising
/// could change field order or whitespace and break signature verification.</summary>
public sealed class SignedLicense
{
    public string LicenseJson { get; set; }
    public string Signature { get; set; }
}

/// <summary>
/// Verifies a license artifact against the developer's embedded public key, and decides
/// whether this install is licensed. Verification is ECDSA P-256 over the SHA-256 of the
/// UTF-8 bytes of the license JSON, and it is fully offline: no network, and the private
/// key is never present in this assembly.
///
/// On unlicensed or trial use nothing is disabled or expired - this gate only decides the
/// nag banner and whether saving a file or exporting data is allowed.
/// </summary>
public static class LicenseGate
{
    // The developer's ECDSA P-256 public key.
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoKpo5TxGG8MINpSY6Hkfn5o5g+8U\n" +
        "8CkHFg3O9eEvS7/esuEKjDtsPamNpIDdKMZbUdEoq0wnr7DcpMqpR2R8EQ==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Set by the host (the UI) to supply the current license, or null when none
    /// is installed. Kept as a delegate so this gate has no opinion on where the host keeps
    /// its license file, how it's shipped, or how it's decrypted.</summary>
    public static Func<SignedLicense> LicenseSource { get; set; }

    /// <summary>Set by the host to supply the current machine's id, for the
    /// machine-mismatch check. A headless simulator can leave this null.</summary>
    public static Func<string> MachineIdSource { get; set; }

    // Once a license has verified cleanly in this session, it is treated as licensed for
    // the rest of the session without re-running (slow) ECDSA verification. The expiry is
    // honoured at verification time, so a license that expires mid-session is flagged on
    // the next launch.
    private static bool _licensedLatched;

    private static string _tier;

    /// <summary>Simulations an unactivated session may run; a restart gives a fresh
    /// allowance.</summary>
    public const int TrialSimulationsPerSession = 10;

    private static int _trialSimulationsUsed;

    /// <summary>Trial simulations left in this session. Never negative.</summary>
    public static int TrialSimulationsRemaining =>
        Math.Max(0, TrialSimulationsPerSession - Volatile.Read(ref _trialSimulationsUsed));

    /// <summary>Counts one trial simulation against this session's allowance. False when
    /// none is left. It only counts: the licensed state is untouched.</summary>
    public static bool TryConsumeTrialSimulation()
    {
        if (Interlocked.Increment(ref _trialSimulationsUsed) <= TrialSimulationsPerSession) return true;
        // Held at the ceiling so repeated refusals can't overflow the counter.
        Interlocked.Exchange(ref _trialSimulationsUsed, TrialSimulationsPerSession);
        return false;
    }

    /// <summary>True if an installed license verifies. Once one has, the install stays
    /// licensed for the rest of the session.</summary>
    public static bool IsLicensed()
    {
        if (_licensedLatched) return true;
        var src = LicenseSource;
        if (src == null) return false;

        SignedLicense license;
        try { license = src(); }
        catch { return false; }

        if (license == null || string.IsNullOrEmpty(license.LicenseJson)
            || string.IsNullOrEmpty(license.Signature))
            return false;

        string machine;
        try { machine = MachineIdSource?.Invoke() ?? ""; }
        catch { machine = ""; }

        bool ok = Validate(license.LicenseJson, license.Signature, machine) == LicenseCheck.Valid;
        if (ok)
        {
            ReadFeatures(license.LicenseJson);
            ReadTier(license.LicenseJson);
            _licensedLatched = true;
        }
        return ok;
    }

    /// <summary>True when the loaded license is a trial. Independent of
    /// <see cref="IsLicensed"/>: a trial is still a license, it just can't save files.</summary>
    public static bool IsTrial => LicenseTier.Normalize(Tier) == LicenseTier.Trial
                                 && !string.IsNullOrEmpty(Tier);

    /// <summary>The tier of the loaded license, or null when there's none.</summary>
    public static string Tier
    {
        get
        {
            IsLicensed();
            return _tier;
        }
    }

    /// <summary>True if the loaded license permits writing files to disk.</summary>
    public static bool MaySaveFiles => IsLicensed() && !IsTrial;

    /// <summary>True unless the loaded license is a trial, which may not export data.</summary>
    public static bool MayExportData => !IsTrial;

    /// <summary>Grant one feature token for this session, as if the installed license
    /// carried it. Test seam for <see cref="HasFeature"/>.</summary>
    internal static void GrantFeatureForTesting(string feature)
    {
        if (!string.IsNullOrEmpty(feature)) _features.Add(feature);
    }

    /// <summary>Drop every feature token and the tier - back to no license at all, for a
    /// test that has to start from a known-clean gate rather than inherit whatever an
    /// earlier test left granted.</summary>
    internal static void ClearFeaturesForTesting()
    {
        _features.Clear();
        _tier = null;
    }

    /// <summary>True if the installed license carries <paramref name="feature"/>. The
    /// license is loaded first if it hasn't been yet; an unlicensed run carries no
    /// features, so this returns false exactly as if the feature had never been granted.</summary>
    public static bool HasFeature(string feature)
    {
        if (string.IsNullOrEmpty(feature)) return false;
        IsLicensed();
        return _features.Contains(feature);
    }

    /// <summary>Test-only: point the gate at a licensed install without going through
    /// file I/O or ECDSA verification. Pass <paramref name="tier"/> null to leave the tier
    /// untouched.</summary>
    internal static void GrantLicenseForTesting(string tier = null)
    {
        _licensedLatched = true;
        if (tier != null) _tier = tier;
    }

    /// <summary>Test-only: put the gate back in its unlicensed state, for tests that need
    /// to prove the negative path rather than inherit whatever an earlier test left
    /// granted.</summary>
    internal static void RevokeLicenseForTesting()
    {
        _licensedLatched = false;
        _tier = null;
    }

    /// <summary>Test-only: override the tier without touching the licensed latch - for
    /// asserting that a particular tier is refused saving/export without needing a full
    /// signed license just to set the tier.</summary>
    internal static void SetTierForTesting(string tier)
    {
        _tier = tier;
    }

    public static LicenseCheck Validate(string licenseJson, string signatureBase64,
                                         string currentMachineId)
    {
        if (string.IsNullOrEmpty(licenseJson) || string.IsNullOrEmpty(signatureBase64))
            return LicenseCheck.Malformed;

        byte[] signature;
        try { signature = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return LicenseCheck.Malformed; }

        // (1) Signature first - nothing else is trusted until this passes.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            var payloadBytes = Encoding.UTF8.GetBytes(licenseJson);
            if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.Rfc3279DerSequence))
                return LicenseCheck.BadSignature;
        }
        catch
        {
            return LicenseCheck.Malformed;
        }

        string machineId;
        string expires;
        try
        {
            using var doc = JsonDocument.Parse(licenseJson);
            var root = doc.RootElement;
            machineId = root.TryGetProperty("machineId", out var m) ? m.GetString() : null;
            expires = root.TryGetProperty("expires", out var e) ? e.GetString() : null;
        }
        catch (JsonException)
        {
            return LicenseCheck.Malformed;
        }

        if (string.IsNullOrEmpty(machineId)) return LicenseCheck.Malformed;

        // (2) Expiry. A license without a readable expiry date is malformed.
        DateTimeOffset expiresAt;
        if (!DateTimeOffset.TryParse(expires, out expiresAt))
        {
            return LicenseCheck.Malformed;
        }
        if (DateTimeOffset.UtcNow > expiresAt) return LicenseCheck.Expired;

        // (3) Machine binding: the license's machine id is compared against the same-length
        // start of this machine's id.
        currentMachineId = currentMachineId ?? "";
        int prefixLen = Math.Min(machineId.Length, currentMachineId.Length);
        if (machineId != currentMachineId.Substring(0, prefixLen))
            return LicenseCheck.MachineMismatch;

        return LicenseCheck.Valid;
    }

    /// <summary>The feature tokens the current license carries - read from its payload at
    /// load. Empty when unlicensed or when the license JSON can't be parsed, which is the
    /// safe failure mode for a tier gate: nothing is granted by accident.</summary>
    private static readonly HashSet<string> _features =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static void ReadFeatures(string licenseJson)
    {
        _features.Clear();
        try
        {
            using var doc = JsonDocument.Parse(licenseJson);
            if (!doc.RootElement.TryGetProperty("features", out var f)) return;
            if (f.ValueKind != JsonValueKind.Array) return;
            foreach (var t in f.EnumerateArray())
                if (t.ValueKind == JsonValueKind.String)
                {
                    var s = t.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) _features.Add(s.Trim());
                }
        }
        catch (JsonException)
        {
            _features.Clear();
        }
    }

    internal static void ReadTier(string licenseJson)
    {
        _tier = LicenseTier.Standard;     // a license with no tier reads as standard
        try
        {
            using var doc = JsonDocument.Parse(licenseJson);
            if (doc.RootElement.TryGetProperty("licenseType", out var t) &&
                t.ValueKind == JsonValueKind.String)
                _tier = LicenseTier.Normalize(t.GetString());
        }
        catch (JsonException)
        {
            _tier = LicenseTier.Standard;
        }
    }
}

/// <summary>License tiers, as named by a license's <c>licenseType</c>, and the nag banner
/// wording for each.</summary>
public static class LicenseTier
{
    public const string Standard   = "standard";
    public const string Edu        = "edu";
    public const string Commercial = "commercial";

    /// <summary>A trial license: evaluation only, it may not save files or export
    /// data.</summary>
    public const string Trial      = "trial";

    /// <summary>Always-there nag banner for a tier. The wording lives here so licensing has
    /// one place to say what each tier means.</summary>
    public static string BannerFor(string tier)
    {
        if (string.IsNullOrEmpty(tier)) return "Unregistered - evaluation use only";
        switch (Normalize(tier))
        {
            case Edu:        return "Educational use only";
            case Commercial: return "For commercial use";
            case Trial:      return "Trial license - evaluation only, files cannot be saved";
            default:         return "For personal non-commercial use only";
        }
    }

    /// <summary>Unknown tokens read as standard - a license this build doesn't recognise
    /// is the least privileged one it does, never a silently more capable one.</summary>
    public static string Normalize(string tier)
    {
        if (string.IsNullOrEmpty(tier)) return Standard;
        string t = tier.Trim().ToLowerInvariant();
        return t == Edu || t == Commercial || t == Trial ? t : Standard;
    }
}
