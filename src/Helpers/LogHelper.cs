/*
 * Appends timestamped lines to Logs/yyyyMMdd.log, one file per local day.
 */
namespace WebApi.Helpers;

public static class LogHelper
{
    private static readonly object _lock = new object();

    public static void doLog(string message)
    {
        // The lock keeps concurrent callers from appending to the file at the same time.
        lock (_lock)
        {
            Directory.CreateDirectory("Logs");
            File.AppendAllText(Path.Combine("Logs", DateTime.Now.ToString("yyyyMMdd") + ".log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
    }
}
