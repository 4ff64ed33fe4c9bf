using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PelteTix.UI.UpdateCheck;

/// <summary>
/// Works out whether PelteTix is running from an installed copy or as a loose
/// folder (the "portable" build). The two need different update handling: an install is
/// upgraded with msiexec, a portable folder just has its files overwritten.
///
/// Detection asks Windows Installer, via msi.dll, whether any installed product shares the fixed
/// <see cref="UpgradeCode"/> of our MSI (<c>MsiEnumRelatedProducts</c>), and reads the installed
/// version and location from that product.
/// </summary>
public static class InstallLocator
{
	/// <summary>The MSI's upgrade code; it is how msiexec recognises an upgrade rather than a
	/// second, side-by-side installation.</summary>
	public const string UpgradeCode = "{F74A9805-1753-42B8-9188-9D9EBF35B718}";

	/// <summary>Default install folder under Program Files; used when the installed product
	/// records no InstallLocation.</summary>
	private const string DefaultInstallSubPath = @"WelroNex\PelteTix 4";

	/// <summary>
	/// Win32 return codes ERROR_SUCCESS and ERROR_MORE_DATA.
	/// </summary>
	private const int ErrorSuccess = 0;
	private const int ErrorMoreData = 234;

	public sealed class InstallInfo
	{
		public InstallKind Kind { get; set; }
		public string InstalledVersion { get; set; } = "";
		public string InstallFolder { get; set; } = "";
	}

	public static InstallInfo Detect() => Detect(AppContext.BaseDirectory);

	/// <param name="appDirectory">This process's folder.</param>
	public static InstallInfo Detect(string appDirectory)
	{
		// msi.dll exists only on Windows, so other platforms return before any P/Invoke.
		if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			return new InstallInfo { Kind = InstallKind.NotWindows };

		try
		{
			string productCode = FindRelatedProduct();
			if (string.IsNullOrEmpty(productCode))
				return new InstallInfo { Kind = InstallKind.Portable };

			// A missing property comes back as an empty string. Classify and InstallFolder then
			// fall back to the default folder.
			string installLocation = GetProductProperty(productCode, "InstallLocation");
			string version = GetProductProperty(productCode, "VersionString");

			string msiDefault = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				DefaultInstallSubPath);

			// Finding the product is not enough. A copy run from any other folder counts as
			// portable even when the MSI is installed, and it gets no InstallFolder.
			InstallKind kind = Classify(appDirectory, installLocation, msiDefault);
			return new InstallInfo
			{
				Kind = kind,
				InstalledVersion = version,
				InstallFolder = kind == InstallKind.Installed
					? string.IsNullOrWhiteSpace(installLocation) ? msiDefault : installLocation
					: "",
			};
		}
		catch (Exception)
		{
			// Never let a lookup failure break an update check — portable is the safe default.
			return new InstallInfo { Kind = InstallKind.Portable };
		}
	}

	/// <summary>
	/// Pure path comparison between this process's folder and the folder the installed product
	/// records, or the default install folder when it records none.
	/// </summary>
	public static InstallKind Classify(string appDirectory, string? installLocation, string defaultFolder)
	{
		string folder = string.IsNullOrWhiteSpace(installLocation) ? defaultFolder : installLocation;
		return SameDirectory(appDirectory, folder) ? InstallKind.Installed : InstallKind.Portable;
	}

	private static bool SameDirectory(string? a, string? b)
	{
		if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
			return false;

		try
		{
			// Full paths are compared ignoring case and trailing separators, so "C:\PelteTix\"
			// matches "c:\peltetix". A path that GetFullPath rejects counts as different.
			return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception)
		{
			return false;
		}
	}

	private static string Normalize(string path) =>
		Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

	private static string FindRelatedProduct()
	{
		// 39 characters hold a braced GUID (38) plus the terminator.
		var buffer = new StringBuilder(39);
		// Only the first related product (index 0) is read. Any non-zero return, including no
		// products at all, yields "" and so portable.
		return MsiEnumRelatedProductsW(UpgradeCode, 0, 0, buffer) == ErrorSuccess ? buffer.ToString() : "";
	}

	private static string GetProductProperty(string productCode, string property)
	{
		uint size = 0;
		// The sizing call with no buffer reports the length in characters without the terminator,
		// hence the +1 below.
		int rc = MsiGetProductInfoW(productCode, property, null, ref size);
		if (rc != ErrorSuccess && rc != ErrorMoreData)
			return "";

		var buffer = new StringBuilder((int)size + 1);
		// On input the size must be the buffer's capacity, terminator included.
		size = (uint)buffer.Capacity;
		rc = MsiGetProductInfoW(productCode, property, buffer, ref size);
		return rc == ErrorSuccess ? buffer.ToString() : "";
	}

	[DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern int MsiEnumRelatedProductsW(string upgradeCode, int reserved, int index, StringBuilder productCode);

	[DllImport("msi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern int MsiGetProductInfoW(string product, string property, StringBuilder? value, ref uint valueSize);
}
