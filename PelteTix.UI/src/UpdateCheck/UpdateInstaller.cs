using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI.UpdateCheck;

/// <summary>
/// Downloads a release MSI and runs it.
///
/// The MSI cannot simply be launched while PelteTix still holds its files, so the upgrade is
/// handed to a small PowerShell helper that waits for this process to exit, runs msiexec, and
/// relaunches PelteTix. Every step logs to a file, and the helper keeps the MSI on disk if
/// msiexec reports failure, leaving a manual fallback.
/// </summary>
public static class UpdateInstaller
{
    /// <summary>
    /// This is a separate client because its 15-minute timeout must cover the whole MSI transfer,
    /// unlike the 10-second manifest check.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    public sealed class DownloadResult
    {
        public bool Success { get; set; }
        public string MsiPath { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
    }

    /// <summary>Where the MSI and the helper script are staged, in %TEMP%, outside the install
    /// folder so an upgrade that replaces it cannot delete them underfoot.</summary>
    public static string StagingFolder =>
        Path.Combine(Path.GetTempPath(), "PelteTix-update");

    public static async Task<DownloadResult> DownloadAsync(
        VersionCheckClient.VersionCheckResult release,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        string target = "";
        try
        {
            Directory.CreateDirectory(StagingFolder);
            // The file name carries the version, and FileMode.Create below overwrites an earlier
            // copy of the same release.
            target = Path.Combine(StagingFolder, $"PelteTix-{release.LatestVersion}-Setup.msi");

            // ResponseHeadersRead streams the body in chunks, so progress can be reported instead
            // of buffering the whole MSI.
            using var response = await Http.GetAsync(
                release.MsiUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // With no Content-Length the manifest size is the total, and if both are 0 no progress
            // is reported. For example, 30 MB written of 60 MB reports 0.5.
            long total = response.Content.Headers.ContentLength ?? release.MsiSize;
            // The streams are disposed before the size and hash checks, so the file is flushed and
            // no longer locked (FileShare.None) when it is read.
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(
                target, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long written = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    written += read;
                    if (total > 0)
                        progress?.Report((double)written / total);
                }
            }

            // Verify before anything gets a chance to execute the file.
            var written2 = new FileInfo(target).Length;
            // The size check runs before hashing because it is cheaper and explains a truncated
            // transfer. A manifest size of 0 fails it for any non-empty file.
            if (written2 != release.MsiSize)
            {
                return Reject(target,
                    $"The download is {written2:N0} bytes but {release.MsiSize:N0} were expected. It may have been interrupted; try again.");
            }

            string digest = Sha256OfFile(target);
            // ToHexString gives uppercase, so the comparison ignores case to accept a lowercase
            // manifest digest.
            if (!string.Equals(digest, release.MsiSha256, StringComparison.OrdinalIgnoreCase))
            {
                return Reject(target,
                    "The downloaded installer failed its integrity check and was discarded. Please download PelteTix from updates.example instead.");
            }

            ActivityLog.Log("UpdateInstall", $"Downloaded {written2:N0} bytes to {target}, SHA-256 verified");
            return new DownloadResult { Success = true, MsiPath = target };
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes the partial file and returns an empty message, so callers can
            // tell a cancel from a failure.
            TryDelete(target);
            return new DownloadResult { Success = false, ErrorMessage = "" };
        }
        catch (Exception ex)
        {
            TryDelete(target);
            return new DownloadResult
            {
                Success = false,
                ErrorMessage = "Could not download the update: " + ex.Message,
            };
        }
    }

    /// <summary>
    /// Every rejection deletes the file, so nothing unverified stays in the staging folder.
    /// </summary>
    private static DownloadResult Reject(string path, string message)
    {
        ActivityLog.Log("UpdateInstall", "Rejected download: " + message);
        TryDelete(path);
        return new DownloadResult { Success = false, ErrorMessage = message };
    }

    /// <summary>SHA-256 of a file, uppercase hex.</summary>
    public static string Sha256OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    /// <summary>
    /// Spawns the detached helper that completes an install upgrade, then returns. The caller is
    /// expected to close PelteTix immediately afterwards so the helper has something to wait on.
    /// </summary>
    public static bool LaunchHelper(string msiPath, out string error)
    {
        error = "";
        try
        {
            string script = Path.Combine(StagingFolder, "apply-update.ps1");
            // The script is rewritten on every launch, so the staged copy always matches
            // HelperScript. The helper waits at most 120 seconds for this process and then runs
            // msiexec anyway; exit codes 0 and 3010 (success, restart required) count as success.
            LaunchHelperScriptTo(script);

            string log = Path.Combine(StagingFolder, "apply-update.log");
            // ProcessPath can be null, in which case the fallback assumes the executable name in
            // the app folder.
            string exe = Environment.ProcessPath
                         ?? Path.Combine(AppContext.BaseDirectory, "PelteTix.exe");

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // ArgumentList quotes each item separately, so paths with spaces survive. The
            // execution policy setting applies only to this PowerShell process.
            foreach (string arg in new[]
            {
                "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden",
                "-File", script,
                "-ProcessId", Environment.ProcessId.ToString(),
                "-Msi", msiPath,
                "-Exe", exe,
                "-Log", log,
            })
            {
                psi.ArgumentList.Add(arg);
            }

            Process? helper = Process.Start(psi);
            // Returning true below only means the helper started. The install result shows up in
            // the helper's log, not here.
            if (helper == null)
            {
                error = "The update helper could not be started.";
                return false;
            }

            ActivityLog.Log("UpdateInstall", $"Helper started (pid {helper.Id}); log: {log}");
            return true;
        }
        catch (Exception ex)
        {
            error = "The update helper could not be started: " + ex.Message;
            ActivityLog.Log("UpdateInstall", error);
            return false;
        }
    }

    // Writes the helper script to the given path.
    public static bool LaunchHelperScriptTo(string path)
    {
        // Overwrites any existing file. Errors throw into LaunchHelper's catch rather than
        // returning false.
        File.WriteAllText(path, HelperScript);
        return true;
    }

    private static void TryDelete(string? path)
    {
        // Cleanup failures are swallowed so they never replace the error being reported.
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Detached helper. Runs after PelteTix has exited, as a hidden PowerShell process; msiexec
    /// runs with basic UI (/qb). Failure leaves the MSI in place and shows where, so an upgrade
    /// that cannot complete can still be finished by hand without re-downloading.
    /// </summary>
    private const string HelperScript = """
        param(
            [int]$ProcessId,
            [string]$Msi,
            [string]$Exe,
            [string]$Log
        )

        function Write-Log($message) {
            "[{0:o}] {1}" -f (Get-Date), $message | Out-File -FilePath $Log -Append -Encoding utf8
        }

        Write-Log "waiting for PelteTix (pid $ProcessId) to exit"
        try { Wait-Process -Id $ProcessId -Timeout 120 -ErrorAction Stop } catch { }
        Start-Sleep -Seconds 1

        $msiLog = "$Log.msiexec.log"
        Write-Log "running msiexec /i $Msi"
        $proc = Start-Process -FilePath 'msiexec.exe' -Wait -PassThru -ArgumentList @(
            '/i', ('"' + $Msi + '"'), '/qb', '/norestart', '/l*v', ('"' + $msiLog + '"'))
        Write-Log "msiexec exit code $($proc.ExitCode)"

        if ($proc.ExitCode -eq 0 -or $proc.ExitCode -eq 3010) {
            Remove-Item -LiteralPath $Msi -Force -ErrorAction SilentlyContinue
            if (Test-Path -LiteralPath $Exe) {
                Write-Log "relaunching $Exe"
                Start-Process -FilePath $Exe
            }
        } else {
            Add-Type -AssemblyName System.Windows.Forms
            [void][System.Windows.Forms.MessageBox]::Show(
                "The PelteTix update did not complete (installer exit code $($proc.ExitCode)).`r`n`r`n" +
                "The installer has been left at:`r`n$Msi`r`n`r`nYou can run it yourself, or download PelteTix again from updates.example.",
                'PelteTix Update', 'OK', 'Warning')
            if (Test-Path -LiteralPath $Exe) { Start-Process -FilePath $Exe }
        }

        """;
}
