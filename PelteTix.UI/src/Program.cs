/*
 * Starts the application: logging is set up from saved settings first, so a batch run can end the
 * process with its exit code before any window opens. Otherwise it records the first existing file
 * argument, hooks crash and task-exception logging, and launches the Avalonia desktop app.
 */
using Avalonia;
using System;
using System.IO;
using Avalonia.Media;
using PelteTix.UI.Diagnostics;
using PelteTix.UI.Session;
namespace PelteTix.UI;

internal static class Program
{
	public static string? StartupFilePath { get; private set; }

	[STAThread]
	public static void Main(string[] args)
	{
		ActivityLog.Initialize(AppSettings.Load().ActivityLoggingEnabled);
		if (!string.IsNullOrEmpty(AppSettings.LastLoadDiagnostic))
		{
			ActivityLog.Log("App", "Settings: " + AppSettings.LastLoadDiagnostic);
		}
		if (BatchMode.TryRun(args, out var exitCode))
		{
			Environment.ExitCode = exitCode;
			return;
		}
		StartupFilePath = FirstExistingFilePath(args);
		// Read only so its getter runs before the UI starts; the value itself is discarded.
		_ = AppSession.CurrentMotor;
		AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs e)
		{
			// Thrown objects that are not Exceptions are wrapped, keeping their text as the
			// message.
			Exception exception = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString());
			ActivityLog.LogException("UnhandledException (fatal)", exception);
			if (e.IsTerminating)
			{
				CrashDialog.Show(exception);
			}
		};
		System.Threading.Tasks.TaskScheduler.UnobservedTaskException += delegate(object? _, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
		{
			ActivityLog.LogException("UnobservedTaskException", e.Exception);
		};
		string? diagPath = Environment.GetEnvironmentVariable("PELTETIX_UI_DIAGLOG");
		if (!string.IsNullOrEmpty(diagPath))
		{
			AppDomain.CurrentDomain.UnhandledException += delegate(object _, System.UnhandledExceptionEventArgs e)
			{
				// WriteAllText overwrites, so the file keeps only the latest report.
				File.WriteAllText(diagPath, "UnhandledException: " + e.ExceptionObject);
			};
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += delegate(object? _, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
			{
				File.WriteAllText(diagPath, "UnobservedTaskException: " + e.Exception);
			};
		}
		BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
	}

	internal static string? FirstExistingFilePath(string[]? args)
	{
		if (args == null)
		{
			return null;
		}
		foreach (string arg in args)
		{
			// Blank arguments and switches starting with '-' are skipped; for "-v", "data.txt" the
			// result is "data.txt" if that file exists.
			if (string.IsNullOrWhiteSpace(arg) || arg[0] == '-')
			{
				continue;
			}
			// Any exception from the check just moves on to the next argument.
			try
			{
				if (File.Exists(arg))
				{
					return arg;
				}
			}
			catch
			{
			}
		}
		return null;
	}

	public static AppBuilder BuildAvaloniaApp()
	{
		return AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
	}
}
