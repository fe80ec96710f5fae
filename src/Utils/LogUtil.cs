namespace TeamsUpdated.Utils;

/// <summary>
///     Log levels, lowest first: a sink writes the entries at or above its level.
/// </summary>
public enum LogLevel
{
    Verbose,
    Debug,
    Info,
    Warn,
    Error,
    Critical
}

/// <summary>
///     Writes log entries to the console and to a file, each on or off with its own level.
///     Until <see cref="Init" /> is called, entries from Info up go to the console only.
/// </summary>
internal static class LogUtil
{
    private static readonly object FileLock = new();
    private static bool _consoleLog = true;
    private static bool _fileLog;
    private static string _filePath = "";
    private static LogLevel _consoleLevel = LogLevel.Info;
    private static LogLevel _fileLevel = LogLevel.Info;

    public static void Init(bool consoleLog, bool fileLog, string filePath, LogLevel consoleLevel, LogLevel fileLevel)
    {
        _consoleLog = consoleLog;
        _fileLog = fileLog;
        _filePath = Path.GetFullPath(filePath);
        _consoleLevel = consoleLevel;
        _fileLevel = fileLevel;

        if (fileLog)
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
    }

    public static void Verbose(string message) => Write(LogLevel.Verbose, message);

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Critical(string message) => Write(LogLevel.Critical, message);

    private static void Write(LogLevel level, string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";

        if (_consoleLog && level >= _consoleLevel)
            Console.WriteLine(line);

        if (_fileLog && level >= _fileLevel)
            lock (FileLock)
                File.AppendAllText(_filePath, line + Environment.NewLine);
    }
}
