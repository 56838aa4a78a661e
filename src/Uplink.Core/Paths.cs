namespace Uplink.Core;

/// <summary>The data folder the service and the window share; UPLINK_DATA points it elsewhere.</summary>
public static class Paths
{
    public static string DataDir => Environment.GetEnvironmentVariable("UPLINK_DATA") is { Length: > 0 } dir ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Uplink");

    public static string DbFile => Path.Combine(DataDir, "uplink.db");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}

public static class Log
{
    private static readonly object Gate = new();

    /// <summary>A timestamped line in uplink.log in the data folder. Never throws.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Path.Combine(Paths.DataDir, "uplink.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
