#region

using Newtonsoft.Json.Linq;
using TeamsUpdated.Types;

#endregion

namespace TeamsUpdated.Utils;

/// <summary>
///     Holds the settings: the command line names the config file and the test-email switch, and
///     the config file (config.json beside the program unless named) holds the rest, under the
///     names of these properties. A key left out of the file takes the default that LoadConfig gives it.
/// </summary>
internal static class ConfigUtil
{
    private const string Usage = """
        Usage: TeamsUpdated [--config <path>] [--test-email] [--help]
          -c, --config <path>  the config file to read (default: config.json beside the program)
          -t, --test-email     send one test e-mail with the Smtp settings, then exit
          -h, --help           print this help, then exit
        """;

    private static readonly string DefaultConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");

    private static string _configPath = DefaultConfigPath;

    public static string Platform { get; private set; } = "";

    public static bool IsClassic { get; private set; }

    public static bool IsExperimental { get; private set; }

    public static string DataPath { get; private set; } = "";

    public static List<string> AvoidRings { get; private set; } = [];

    public static List<string> AvoidEnvironments { get; private set; } = [];

    public static List<string>? OnlyRings { get; private set; }

    public static List<string>? OnlyEnvironments { get; private set; }

    public static bool ConsoleLog { get; private set; }

    public static bool FileLog { get; private set; }

    public static LogLevel ConsoleLogLevel { get; private set; }

    public static LogLevel FileLogLevel { get; private set; }

    public static bool Loop { get; private set; }

    public static double MinutesInterval { get; private set; }

    public static string? TenantId { get; private set; }

    public static string? ObjectId { get; private set; }

    public static bool TestEmail { get; private set; }

    public static Smtp? Smtp { get; private set; }

    /// <summary>
    ///     Reads the command line. Help, or an argument it does not know, prints the usage and
    ///     returns false, so the program ends.
    /// </summary>
    public static bool LoadFromArgs(string[] args)
    {
        _configPath = DefaultConfigPath;
        TestEmail = false;

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-c" or "--config" when i + 1 < args.Length:
                    _configPath = args[++i];
                    break;
                case "-t" or "--test-email":
                    TestEmail = true;
                    break;
                default:
                    Console.WriteLine(Usage);
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    ///     Reads the config file; false, logged, when it is missing or holds no valid settings.
    /// </summary>
    public static bool LoadConfig()
    {
        try
        {
            var json = JObject.Parse(File.ReadAllText(_configPath));

            Platform = json.Value<string>("Platform") ?? "win-x64";
            IsClassic = json.Value<bool?>("IsClassic") ?? false;
            IsExperimental = json.Value<bool?>("IsExperimental") ?? false;
            DataPath = json.Value<string>("DataPath") ?? "data";
            AvoidRings = json["AvoidRings"]?.ToObject<List<string>>() ?? [];
            AvoidEnvironments = json["AvoidEnvironments"]?.ToObject<List<string>>() ?? [];
            OnlyRings = json["OnlyRings"]?.ToObject<List<string>>();
            OnlyEnvironments = json["OnlyEnvironments"]?.ToObject<List<string>>();
            ConsoleLog = json.Value<bool?>("ConsoleLog") ?? true;
            FileLog = json.Value<bool?>("FileLog") ?? true;
            ConsoleLogLevel = Enum.Parse<LogLevel>(json.Value<string>("ConsoleLogLevel") ?? "Info", true);
            FileLogLevel = Enum.Parse<LogLevel>(json.Value<string>("FileLogLevel") ?? "Verbose", true);
            Loop = json.Value<bool?>("Loop") ?? false;
            MinutesInterval = json.Value<double?>("MinutesInterval") ?? 60;
            TenantId = json.Value<string>("TenantId");
            ObjectId = json.Value<string>("ObjectId");
            Smtp = json["Smtp"]?.ToObject<Smtp>();

            return true;
        }
        catch (Exception ex)
        {
            LogUtil.Error($"Could not read {Path.GetFullPath(_configPath)}: {ex.Message}");
            return false;
        }
    }
}
