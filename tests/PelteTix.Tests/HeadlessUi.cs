using Avalonia;
using Avalonia.Headless;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(PelteTix.Tests.HeadlessUi))]

namespace PelteTix.Tests;

/// <summary>UI tests share one dispatcher and the process-wide state the main window sets (the licence gate,
/// the settings it applies to Core's statics), so they run on their own, never beside another collection.</summary>
[CollectionDefinition("LicenseGate", DisableParallelization = true)]
public class LicenseGateCollection
{
}

/// <summary>The program's own App on Avalonia's headless platform, one session for the test assembly;
/// UI tests run their bodies on its dispatcher through <see cref="Run"/>.</summary>
public static class HeadlessUi
{
    /// <summary>The per-user files (settings, propellant library, licence, logs) go to a folder of this run's own.</summary>
    [ModuleInitializer]
    internal static void KeepUserFilesApart() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("peltetix-tests-").FullName);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PelteTix.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).UseSkia();

    /// <remarks>The body is wrapped as a Func&lt;Task&lt;T&gt;&gt;: a bare Func&lt;Task&gt; binds to Dispatch&lt;Task&gt;, whose task
    /// ends at the body's first await and drops the rest.</remarks>
    public static Task Run(Func<Task> body) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessUi).Assembly)
            .Dispatch(async () => { await body(); return true; }, CancellationToken.None);
}
