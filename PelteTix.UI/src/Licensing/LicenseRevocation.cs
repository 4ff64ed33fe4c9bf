namespace PelteTix.UI.Licensing;

/// <summary>The notice shown when the licensing server has withdrawn this install's
/// license.</summary>
public static class LicenseRevocation
{
    public static string RevokedMessage(string? email)
    {
        string whose = string.IsNullOrEmpty(email) ? "" : " for " + email;
        return $"The licensing server has withdrawn the PelteTix license{whose}, and it has been " +
               "removed from this computer. PelteTix now runs unregistered.\n\n" +
               "If you think this is a mistake, contact support@vendor.example.";
    }
}
