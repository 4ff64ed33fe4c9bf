using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using PelteTix.UI.Dialogs;
using PelteTix.UI.Diagnostics;

namespace PelteTix.UI;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Honor the saved theme before any window is realized so there's no
        // dark-then-light flash on warm start.
        RequestedThemeVariant = Session.AppSettings.Load().Theme == "Light"
            ? ThemeVariant.Light
            : ThemeVariant.Dark;

        ActivityLog.AttachGlobalInputCapture();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Skip the splash when any PELTETIX_UI_* automation env var is
            // set, unless PELTETIX_UI_SHOWSPLASH is given as well.
            var showSplash = Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWSPLASH");
            // An empty PELTETIX_UI_SHOWSPLASH counts as unset, so the splash is still skipped.
            if (IsHeadless() && string.IsNullOrEmpty(showSplash))
            {
                desktop.MainWindow = new MainWindow();
                // The early return skips the call at the end, so the base call is needed here too.
                base.OnFrameworkInitializationCompleted();
                return;
            }

            var splash = new SplashWindow();
            var openedTcs = new System.Threading.Tasks.TaskCompletionSource();
            var showCallStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Subscribed before Show() so an Opened raised during Show() still completes the task;
            // TrySetResult ignores any later raise.
            splash.Opened += (_, _) => openedTcs.TrySetResult();
            splash.Show();

            // The PELTETIX_UI_SHOWSPLASH value doubles as the path the splash
            // is captured to as a PNG once it has rendered.
            ShowMainWindowAfterSplashAsync(desktop, splash, showSplash, openedTcs.Task, showCallStopwatch);
        }
        // Runs while the splash sequence is still pending, before MainWindow is assigned.
        base.OnFrameworkInitializationCompleted();
    }

    private static async Task ShowMainWindowAfterSplashAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        SplashWindow splash,
        string? screenshotPath,
        Task openedTask,
        System.Diagnostics.Stopwatch showCallStopwatch)
    {
        // Wait for the actual Avalonia Opened event.
        await openedTask;
        
        // Log timing for diagnostics
        ActivityLog.Log("App", $"Splash Opened event fired {showCallStopwatch.ElapsedMilliseconds}ms after Show()");
        
        // One frame of settle time for the first layout + render pass
        await Task.Delay(50);

        if (!string.IsNullOrEmpty(screenshotPath))
        {
            // The bitmap size is the splash's Width and Height truncated to whole pixels, e.g.
            // 480.6 becomes 480.
            using (var rtb = new RenderTargetBitmap(new PixelSize((int)splash.Width, (int)splash.Height)))
            {
                rtb.Render(splash);
                // File.Create overwrites any existing file at this path.
                using (var fs = File.Create(screenshotPath!))
                    rtb.Save(fs);
            }
        }
        else
        {
            // Only reached without a screenshot path, so capture runs go straight to the main
            // window after the 50 ms settle.
            await Task.Delay(2000);
        }

        var main = new MainWindow();
        desktop.MainWindow = main;
        main.Show();
        // The main window is shown before the splash closes, so at least one window stays open
        // throughout.
        splash.Close();
        
        ActivityLog.Log("App", $"Splash closed {showCallStopwatch.ElapsedMilliseconds}ms after Show()");
    }

    // True when any PELTETIX_UI_* render/automation env var is set. We use
    // this as a fast heuristic for "this is being driven by tests / CI, no
    // human will see the output". Live double-click launches start without
    // any of these set, so the splash gets to run as designed.
    private static bool IsHeadless()
    {
        // Only presence is tested: a variable set to an empty string still counts as headless.
        return Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOLOAD") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_AUTOSIM") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEPNG") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVECSV") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEREPORT") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_TESTPRINT") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWPRINTPICKER") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEXSECT") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SAVEWINDOWPNG") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTTESTDATA") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTDXF") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTSVG") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_IMPORTIMAGE") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWIMAGEDIALOG") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWSHAPEEDITOR") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_EXPORTSHAPEDXF") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWLICENSE") != null
            || Environment.GetEnvironmentVariable("PELTETIX_UI_SHOWABOUT") != null;
    }
}
