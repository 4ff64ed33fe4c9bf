using System;
using System.Security.Cryptography;
using System.Text;

namespace PelteTix.UI.Licensing;

/// <summary>
/// The license agreement this build ships. An acceptance is recorded against <see cref="Sha256"/>,
/// so any change to <see cref="Text"/> asks every user to accept again; change <see cref="Version"/>
/// with it.
/// </summary>
public static class LicenseTerms
{
    /// <summary>
    /// Acceptance is keyed on Sha256, not on this label. Changing Version alone does not ask users
    /// to accept again, and editing Text without changing Version leaves the label stale.
    /// </summary>
    public const string Version = "2026-09-29";

    /// <summary>
    /// Every character is part of the hash, including line breaks. A raw string takes its newlines
    /// from this source file, so converting the file's line endings changes Sha256 and asks every
    /// user to accept again. Only indentation up to the closing quotes is stripped.
    /// </summary>
    public const string Text = """
        PELTETIX LICENSE AGREEMENT
        Version 2026-09-29

        Please read this agreement before using PelteTix. By accepting it you agree to it. If you do not agree, decline it and do not use PelteTix.

        1. The license. You may install and use PelteTix on computers you own or control. An unactivated copy may be used for evaluation. An activated copy may be used for the purpose its license type names: personal non-commercial, educational, or commercial use. A trial license is for evaluation only and does not allow saving files or exporting data.

        2. Activation. Activation binds a license to one computer through an identifier derived from that computer. PelteTix checks the license with the licensing server from time to time; a license that has expired or been withdrawn stops applying to this copy.

        3. What you may not do. You may not sell, rent or pass on your license key or license file, remove or work around the activation, or copy PelteTix for others to use.

        4. Information sent. PelteTix sends the licensing server your email address when you activate, an identifier of this installation and of this computer, the program version, and a count of the features used. It never sends your motor designs or files.

        5. Rocket motors are dangerous. PelteTix produces estimates from models and the data you enter. They can be wrong. Do not rely on them alone: check every design by your own calculation and by static testing, follow the laws and safety codes that apply where you are, and keep to safe distances. You alone are responsible for what you build and fire.

        6. No warranty. PelteTix is provided "as is", without warranty of any kind, including fitness for a particular purpose and freedom from errors.

        7. Limitation of liability. To the extent the law allows, the authors of PelteTix are not liable for any injury, loss or damage arising from the use of PelteTix or of its results, and never for more than the price you paid for the license.

        8. Ending this agreement. This agreement ends if you break it; you must then stop using PelteTix and remove it. Sections 5 to 7 continue to apply.

        9. Changes. A new version of this agreement is shown to you before it applies.
        """;

    /// <summary>Lowercase hex SHA-256 of the UTF-8 <see cref="Text"/>.</summary>
    public static readonly string Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Text)));
}
