using System.Diagnostics;
using Xunit;

namespace PelteTix.Tests;

public class CliLauncherTests
{
    [Fact]
    public void BareLaunchIsRefusedWithUsage()
    {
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
        foreach (var name in new[] { "PelteTixCLI.dll", "PelteTixCLI.runtimeconfig.json" })
            File.Copy(Path.Combine(source, name), Path.Combine(folder, name));

        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(folder, "PelteTixCLI.dll"), "-infile", "x", "-outfile", "y" })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("cannot find PelteTix", error);
        Directory.Delete(folder, true);
    }
}
