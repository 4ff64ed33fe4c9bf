namespace PelteTix.Cli;

// The command-line front end for PelteTix. It does not re-implement anything: it finds
// PelteTix.exe sitting in the same directory, runs it with the caller's own arguments, and
// relays that process's standard output and standard error straight through. The exit code
// is the child's own, or one of this launcher's codes when it cannot be started.

internal static class Program
{
    /// <summary>
    /// Both codes can collide with the child's own exit codes, since the child's code is passed
    /// through unchanged.
    /// </summary>
    private const int ExitCannotLaunch = 1;
    private const int ExitUsage = 2;

    public static int Main(string[] args)
    {
        // A bare launch is refused with a short pointer at the batch options, rather than
        // opening the graphical interface from a tool that only exists to drive the batch path.
        if (!LooksLikeBatchInvocation(args))
        {
            Console.Error.WriteLine("PelteTixCLI: this is the batch front end for PelteTix and needs an option, e.g. -infile <motor.bsx> -outfile <results.csv>, or -help.");
            Console.Error.WriteLine("PelteTixCLI: to open PelteTix's window, run PelteTix.exe instead.");
            return ExitUsage;
        }

        // BaseDirectory is the launcher's own directory, not the current working directory, so
        // relative paths in the arguments still resolve against the caller's directory.
        var pelteTixPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "PelteTix.exe" : "PelteTix");
        if (!File.Exists(pelteTixPath))
        {
            Console.Error.WriteLine($"PelteTixCLI: cannot find PelteTix next to this launcher ({pelteTixPath}). The installation looks incomplete.");
            return ExitCannotLaunch;
        }

        // UseShellExecute false is what makes redirecting the streams, below, possible at all:
        // ProcessStartInfo cannot redirect standard output or standard error while shell
        // execution is on.
        var startInfo = new System.Diagnostics.ProcessStartInfo(pelteTixPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList quotes each entry separately, so an argument containing spaces reaches the
        // child as one argument and is not split.
        foreach (var argument in args)
            startInfo.ArgumentList.Add(argument);

        // Start throws, rather than returning null, when the file exists but cannot be executed,
        // for example when permissions are missing or the format is wrong; both cases end in
        // ExitCannotLaunch.
        try
        {
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                Console.Error.WriteLine($"PelteTixCLI: failed to start {pelteTixPath}.");
                return ExitCannotLaunch;
            }

            // Relay line by line as it arrives, rather than reading either stream to its end
            // separately: a child that fills one stream's pipe buffer while this program is
            // still blocked reading the other would otherwise deadlock both processes.
            process.OutputDataReceived += (_, e) => { if (e.Data is not null) Console.Out.WriteLine(e.Data); };
            // Each handler fires on a thread-pool thread, so output and error lines may interleave
            // in a different order than the child wrote them; a null Data marks that stream's end
            // and is dropped.
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Console.Error.WriteLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // This parameterless wait also waits for both redirected streams to reach end of file,
            // so every relayed line is written before the exit code is returned.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"PelteTixCLI: failed to start {pelteTixPath}: {ex.Message}");
            return ExitCannotLaunch;
        }
    }

    /// <summary>
    /// True when the command line looks like a batch invocation rather than an accidental
    /// launch: at least one argument that itself looks like an option -- a leading hyphen
    /// followed by at least one more character.
    /// </summary>
    internal static bool LooksLikeBatchInvocation(string[] args) =>
        args is not null && Array.Exists(args, static arg => arg is { Length: > 1 } && arg[0] == '-');
}
