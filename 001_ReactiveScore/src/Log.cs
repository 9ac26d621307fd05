using System;
using System.IO;

namespace ReactiveScore;

internal static class Log
{
    private static readonly object Gate = new object();

    /// <summary>Directory holding this assembly.</summary>
    internal static string SelfDir()
    {
        // Falls back to the working directory when the assembly has no location.
        try { return Path.GetDirectoryName(typeof(Log).Assembly.Location) ?? "."; }
        catch { return "."; }
    }

    /// <summary>
    /// Our own log directory under the OS temp folder, not the runtime's log.
    /// </summary>
    internal static string Dir()
    {
        // Re-created on every write, so deleting the folder mid-session does not stop logging.
        string d = Path.Combine(Path.GetTempPath(), "reactivescore");
        Directory.CreateDirectory(d);
        return d;
    }

    public static void Info(string msg) { Write("INFO", msg, null); }
    public static void Warn(string msg) { Write("WARN", msg, null); }
    public static void Error(string msg, Exception ex = null) { Write("ERROR", msg, ex); }

    private static void Write(string level, string msg, Exception ex)
    {
        string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + "] " + msg + (ex == null ? "" : " :: " + ex);
        // Each sink has its own try, so a console failure still lets the file line be written.
        try { Console.WriteLine("ReactiveScore " + line); } catch { /* no console attached */ }
        try
        {
            // The lock keeps lines from several threads from interleaving in the file.
            lock (Gate) { File.AppendAllText(Path.Combine(Dir(), "reactivescore.log"), line + Environment.NewLine); }
        }
        catch { /* logging must never throw */ }
    }
}
