using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(PelteTix.Tests.HeadlessUi))]

namespace PelteTix.Tests;

/// <summary>The program's own App on Avalonia's headless platform, one session for the test assembly;
/// UI tests run their bodies on its dispatcher through <see cref="Run"/>.</summary>
public static class HeadlessUi
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PelteTix.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).UseSkia();

    public static Task Run(Func<Task> body) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessUi).Assembly).Dispatch(body, CancellationToken.None);
}
