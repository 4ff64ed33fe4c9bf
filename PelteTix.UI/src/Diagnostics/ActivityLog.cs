using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelteTix.UI.Diagnostics;

/// <summary>
/// The opt-in activity log: one plain-text file per run, PelteTix\logs under the user's
/// ApplicationData folder. Every entry gets a number, so a later entry can point back to an
/// earlier one ("from #12") and the main window can show the latest. Callable from any thread;
/// nothing is written while logging is off, and a failed write never reaches the caller.
/// </summary>
public static class ActivityLog
{
    private static readonly object Gate = new();
    private static bool _enabled;
    private static int _lastEntry;
    private static DateTime _runStarted = DateTime.Now;
    private static bool _inputCaptureAttached;

    /// <summary>
    /// Raised after each entry is written, with its number and the text written. It may be raised
    /// on any thread.
    /// </summary>
    public static event Action<int, string>? EntryLogged;

    /// <summary>The file this run writes to; null until the first entry has been written.</summary>
    public static string? CurrentLogPath { get; private set; }

    private static string LogFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PelteTix", "logs");

    /// <summary>Called once at startup; the run's file is named after this moment.</summary>
    public static void Initialize(bool enabled)
    {
        lock (Gate)
        {
            _runStarted = DateTime.Now;
            _enabled = enabled;
        }
    }

    /// <summary>Turning logging back on in the same run appends to the same file.</summary>
    public static void SetEnabled(bool enabled)
    {
        lock (Gate)
        {
            _enabled = enabled;
        }
    }

    public static void Log(string category, string message) => Write(category, message, null);

    /// <summary>Type, message and the full stack trace, inner exceptions included.</summary>
    public static void LogException(string context, Exception ex) =>
        Write("Error", context + ": " + ex.GetType().Name + ": " + ex.Message, ex.ToString());

    /// <summary>
    /// One entry whose body follows on indented lines. Returns the entry's number, or 0 when
    /// logging is off.
    /// </summary>
    public static int LogBlock(string category, string header, string body) => Write(category, header, body);

    /// <summary>
    /// Logs every button and menu-item click in every window, so the log shows what was done
    /// before each entry. Attaching a second time does nothing.
    /// </summary>
    public static void AttachGlobalInputCapture()
    {
        lock (Gate)
        {
            if (_inputCaptureAttached) return;
            _inputCaptureAttached = true;
        }
        // A click bubbles through every enclosing button or menu item as well; only the one that
        // raised it is logged.
        Button.ClickEvent.AddClassHandler<Button>((button, e) =>
        {
            if (ReferenceEquals(e.Source, button)) Log("Input", "Click " + Describe(button, button.Content));
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        MenuItem.ClickEvent.AddClassHandler<MenuItem>((item, e) =>
        {
            if (ReferenceEquals(e.Source, item)) Log("Input", "Menu " + Describe(item, item.Header));
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>The control's name and its text, if it has either, and the window it is in.</summary>
    private static string Describe(Control control, object? content)
    {
        var sb = new StringBuilder(control.GetType().Name);
        if (!string.IsNullOrEmpty(control.Name)) sb.Append(' ').Append(control.Name);
        if (content is string text && text.Length > 0) sb.Append(" \"").Append(text.Replace("_", "")).Append('"');
        if (TopLevel.GetTopLevel(control) is Window window) sb.Append(" in ").Append(window.GetType().Name);
        return sb.ToString();
    }

    private static int Write(string category, string message, string? body)
    {
        int entry;
        string text;
        lock (Gate)
        {
            if (!_enabled) return 0;
            entry = ++_lastEntry;
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" #").Append(entry)
              .Append(" [").Append(category).Append("] ").Append(message).AppendLine();
            if (!string.IsNullOrEmpty(body))
            {
                foreach (string line in body.Replace("\r\n", "\n").Split('\n'))
                    sb.Append("    ").Append(line).AppendLine();
            }
            text = sb.ToString();
            try
            {
                if (CurrentLogPath == null)
                {
                    Directory.CreateDirectory(LogFolder);
                    string path = Path.Combine(LogFolder, "PelteTix_" + _runStarted.ToString("yyyy-MM-dd_HHmmss") + ".log");
                    // The first line says which build and platform the rest of the file comes from.
                    File.AppendAllText(path, "PelteTix " + Assembly.GetExecutingAssembly().GetName().Version + " activity log, "
                        + RuntimeInformation.OSDescription + ", " + RuntimeInformation.FrameworkDescription + Environment.NewLine);
                    CurrentLogPath = path;
                }
                // Opened and closed per entry, so everything up to a crash is on disk.
                File.AppendAllText(CurrentLogPath, text);
            }
            catch (Exception)
            {
                // Logging is best effort; the program carries on without it.
            }
        }
        EntryLogged?.Invoke(entry, text);
        return entry;
    }
}
