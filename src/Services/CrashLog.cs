using System.Text;
using Microsoft.Maui.Storage;

namespace MobApp.Services;

/// <summary>
/// Writes an unhandled exception to a crash file under the app data folder before the process
/// dies; the next start moves that file into the crash log.
/// </summary>
public static class CrashLog
{
    private const string CrashFileName = "last_crash.txt";
    private const string LogFileName = "crash_log.txt";

    private static bool _initialized;

    public static void Init()
    {
        if (_initialized)
            return;

        _initialized = true;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(e.ExceptionObject as Exception);
    }

    public static void RecordPreviousProcessCrash()
    {
        try
        {
            var crashPath = Path.Combine(FileSystem.AppDataDirectory, CrashFileName);
            if (!File.Exists(crashPath))
                return;

            var entry = new StringBuilder()
                .AppendLine("---- previous process crash ----")
                .AppendLine(File.ReadAllText(crashPath))
                .ToString();
            File.AppendAllText(Path.Combine(FileSystem.AppDataDirectory, LogFileName), entry);
            File.Delete(crashPath);
        }
        catch
        {
            // The log is best effort; start-up goes on without it.
        }
    }

    private static void WriteCrash(Exception? exception)
    {
        try
        {
            var text = new StringBuilder()
                .AppendLine(DateTime.UtcNow.ToString("O"))
                .AppendLine(exception?.ToString() ?? "Unknown exception")
                .ToString();
            File.WriteAllText(Path.Combine(FileSystem.AppDataDirectory, CrashFileName), text);
        }
        catch
        {
        }
    }
}
