using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace PelteTix.UI.Session
{
    /// <summary>
    /// Reads and claims the per-user Windows file association for PelteTix motor design files.
    ///
    /// - the association lives under HKCU only — no administrator rights and no per-machine
    ///   (HKLM) writes;
    /// - claiming writes the running executable's path, so a moved or upgraded copy owns
    ///   its extension again after another claim;
    /// - claiming removes the HKCU UserChoice entry for .bsx so the per-user ProgId takes
    ///   effect; no other file type is touched.
    /// </summary>
    internal static class FileAssociation
    {
        public const string Extension = ".bsx";
        /// <summary>
        /// Used as the registry key name on every claim. Under a new name, a claim writes fresh
        /// keys; keys under an old name are not removed here.
        /// </summary>
        public const string ProgId = "PelteTix4.bsx";
        private const string ProgIdDescription = "PelteTix 4 Motor Design";
        private const string FriendlyAppName = "PelteTix 4";

        /// <summary>The same HKCU association Explorer itself writes when the user picks a default program.</summary>
        private const string UserChoicePath =
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.bsx\UserChoice";
        private const string UserClassesPath = @"Software\Classes";

        /// <summary>
        /// Shell event meaning "file associations changed". With the ID-list flag and two null
        /// items, it refreshes the shell's association caches as a whole.
        /// </summary>
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0;

        /// <summary>
        /// Windows-only export, reached only after the OperatingSystem.IsWindows check in
        /// ClaimForCurrentUser.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// The executable the current user's .bsx association opens with: the ProgId from
        /// the UserChoice entry Explorer writes, falling back to the Classes default for the
        /// extension. Null when neither exists or the registry cannot be read.
        /// </summary>
        public static string CurrentHandlerPath()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                // The UserChoice ProgId takes precedence; the extension's Classes default is used
                // only when UserChoice has none.
                var progId = ReadUserChoiceProgId() ?? ReadClassesDefault();
                if (string.IsNullOrWhiteSpace(progId)) return null;
                // HKCR is the merged view of the per-user and machine Classes keys, so either can
                // supply the ProgId's open command.
                using var open = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command");
                return ExtractExecutablePath(open?.GetValue(null) as string);
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// A display name for a handler executable: the executable's version-info ProductName
        /// first, then its FileDescription, falling back to the name of the folder it is in.
        /// </summary>
        public static string DescribeHandler(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                    // Blank version fields count as absent, so a whitespace ProductName falls
                    // through to FileDescription.
                    var name = Clean(info.ProductName) ?? Clean(info.FileDescription);
                    if (name != null) return name;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                }
            }
            // Folder-name fallback, e.g. C:\Apps\PelteTix\PelteTix.exe gives "PelteTix".
            try { return Clean(Path.GetFileName(Path.GetDirectoryName(path))); }
            catch (ArgumentException) { return null; }
        }

        private static string? Clean(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// True when the current user's .bsx association already points at this running
        /// executable, or when this build cannot claim an association at all (non-Windows).
        /// <paramref name="currentHandler"/> carries the path Explorer currently uses.
        /// </summary>
        public static bool IsCurrentAppDefault(out string? currentHandler)
        {
            currentHandler = CurrentHandlerPath();
            // The handler path is read before the platform check, so the out parameter is set on
            // every path (null off Windows).
            if (!OperatingSystem.IsWindows()) return true;
            var self = SelfPath();
            if (string.IsNullOrEmpty(self) || string.IsNullOrEmpty(currentHandler)) return false;
            // Both paths are made absolute and compared case-insensitively, so different casing or
            // relative segments still match the same file.
            return string.Equals(Path.GetFullPath(currentHandler), Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes/refreshes PelteTix's per-user ProgId and claims the user's UserChoice.
        /// Returns false with <paramref name="error"/> when a registry write is denied.
        /// </summary>
        public static bool ClaimForCurrentUser(out string? error)
        {
            error = null;
            if (!OperatingSystem.IsWindows())
            {
                error = "File associations are only settable on Windows.";
                return false;
            }
            var self = SelfPath();
            if (string.IsNullOrEmpty(self))
            {
                error = "Could not determine the PelteTix program path.";
                return false;
            }

            try
            {
                // CreateSubKey opens an existing key or creates it, so repeat claims overwrite the
                // values instead of failing.
                using (var progId = Registry.CurrentUser.CreateSubKey(UserClassesPath + @"\" + ProgId))
                {
                    progId?.SetValue(null, ProgIdDescription);
                    progId?.SetValue("FriendlyTypeName", ProgIdDescription);
                    // ",0" selects the first icon resource in the executable.
                    using (var icon = progId?.CreateSubKey("DefaultIcon")) icon?.SetValue(null, "\"" + self + "\",0");
                    using (var open = progId?.CreateSubKey(@"shell\open"))
                    {
                        open?.SetValue("FriendlyAppName", FriendlyAppName);
                        using var command = open?.CreateSubKey("command");
                        // The quotes keep paths with spaces whole. The shell replaces %1 with the
                        // opened file, e.g. "C:\My Apps\PelteTix.exe" "D:\m\a.bsx".
                        command?.SetValue(null, "\"" + self + "\" \"%1\"");
                    }
                }
                using (var ext = Registry.CurrentUser.CreateSubKey(UserClassesPath + @"\" + Extension))
                {
                    ext?.SetValue(null, ProgId);
                    using var openWith = ext?.CreateSubKey("OpenWithProgids");
                    // An empty value of kind None lists the ProgId under Open With; only the
                    // value's name matters.
                    openWith?.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
                }

                // The per-user ProgId alone cannot override an existing UserChoice entry,
                // so remove that entry.
                Registry.CurrentUser.DeleteSubKeyTree(UserChoicePath, throwOnMissingSubKey: false);
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                error = ex.Message;
                return false;
            }

            // Reached only when every registry write succeeded.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            return true;
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static string? ReadUserChoiceProgId()
        {
            using var key = Registry.CurrentUser.OpenSubKey(UserChoicePath);
            return key?.GetValue("ProgId") as string;
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static string? ReadClassesDefault()
        {
            using var key = Registry.ClassesRoot.OpenSubKey(Extension);
            return key?.GetValue(null) as string;
        }

        /// <summary>
        /// The executable part of a command line: the quoted path when the line starts with
        /// a quote, otherwise everything up to the first space. Only used for comparison,
        /// never to launch anything.
        /// </summary>
        internal static string? ExtractExecutablePath(string? command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            command = command.Trim();
            // A quoted path with spaces in its folder names must be extracted whole,
            // not truncated at its first space.
            if (command.StartsWith("\"", StringComparison.Ordinal))
            {
                var close = command.IndexOf('"', 1);
                // An unclosed quote or an empty pair "" gives null. Otherwise "\"C:\a b\x.exe\"
                // \"%1\"" gives C:\a b\x.exe.
                return close > 1 ? command.Substring(1, close - 1) : null;
            }
            // Unquoted commands stop at the first space: "C:\Tools\x.exe %1" gives C:\Tools\x.exe.
            // After the trim, sp is never 0, and with no space the whole string is returned.
            int sp = command.IndexOf(' ');
            return sp > 0 ? command.Substring(0, sp) : command;
        }

        /// <summary>Full path of the process, or null when it cannot be determined.</summary>
        private static string SelfPath() => Environment.ProcessPath;
    }
}
