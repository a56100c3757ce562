namespace Sytazo.IO;

/// <summary>
/// Writes one time-stamped line per entry to standard output.
/// </summary>
public static class Log
{
    public static void Info(string message) => Write("Info", message);

    public static void Error(string message) => Write("Error", message);

    private static void Write(string level, string message) =>
        Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
}
