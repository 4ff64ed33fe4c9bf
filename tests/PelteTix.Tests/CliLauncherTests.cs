/*
 * Tests the command-line launcher from outside: a bare call to its Main must return 2 and print
 * usage on standard error. Two tests start the launcher as a child process through dotnet and
 * check its exit code and error text. A copy of the launcher sitting alone in a folder must exit
 * 1. The built launcher run against an empty motor file must exit 3 with no CSV written.
 */
using System.Diagnostics;
using Xunit;

namespace PelteTix.Tests;

public class CliLauncherTests
{
    [Fact]
    public void BareLaunchIsRefusedWithUsage()
    {
        // Console.Error is process-wide, so the finally block puts it back even if Main throws.
        var previous = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            Assert.Equal(2, PelteTix.Cli.Program.Main(Array.Empty<string>()));
        }
        finally
        {
            Console.SetError(previous);
        }
        Assert.Contains("-infile", captured.ToString());
    }

    [Fact]
    public void MissingPelteTixBesideTheLauncherExitsOne()
    {
        // A copy of the launcher alone in a folder: nothing named PelteTix sits beside it.
        var source = Path.GetDirectoryName(typeof(PelteTix.Cli.Program).Assembly.Location)!;
        var folder = Directory.CreateTempSubdirectory("peltetix-cli-").FullName;
        // Only the launcher and its runtimeconfig are copied; dotnet needs the runtimeconfig to
        // start the dll.
        foreach (var name in new[] { "PelteTixCLI.dll", "PelteTixCLI.runtimeconfig.json" })
            File.Copy(Path.Combine(source, name), Path.Combine(folder, name));

        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(folder, "PelteTixCLI.dll"), "-infile", "x", "-outfile", "y" })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read to its end before WaitForExit, so the child is not left blocked
        // on a full pipe.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("cannot find PelteTix", error);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void BatchRunRelayedThroughTheLauncherIsRefusedWithoutALicence()
    {
        // The launcher and PelteTix build into one folder, bin/<Configuration> at the repository root.
        var folder = Path.GetDirectoryName(typeof(PelteTix.Cli.Program).Assembly.Location)!;
        // Walks up from the test assembly's folder until a bin/Debug or bin/Release holding the
        // launcher appears; Debug is taken when both exist.
        while (!File.Exists(Path.Combine(folder, "bin", "Debug", "PelteTixCLI.dll")) && !File.Exists(Path.Combine(folder, "bin", "Release", "PelteTixCLI.dll")))
            folder = Path.GetDirectoryName(folder)!;
        var binary = Path.Combine(folder, "bin", File.Exists(Path.Combine(folder, "bin", "Debug", "PelteTixCLI.dll")) ? "Debug" : "Release");
        // GetTempFileName creates an empty file, so the input path exists.
        var motorFile = Path.GetTempFileName();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(binary, "PelteTixCLI.dll"), "-infile", motorFile, "-outfile", motorFile + ".csv" })
            start.ArgumentList.Add(argument);
        // The child gets a new, empty HOME folder in place of the user's.
        start.Environment["HOME"] = Directory.CreateTempSubdirectory("peltetix-home-").FullName;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(3, process.ExitCode);
        Assert.Contains("batch mode requires an activated", error);
        // The refusal must come before any output file is written.
        Assert.False(File.Exists(motorFile + ".csv"));
    }
}
