#region

using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;
using TeamsUpdated.Utils;

#endregion

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeamsUpdated.Tests;

/// <summary>
///     Settings files, program starts and the stand-ins' output for the tests, which run under
///     stubs/run.sh (the README's test command).
/// </summary>
internal static class Harness
{
    public static readonly string StubData = FindStubData();

    public static string NewFolder() => Directory.CreateTempSubdirectory("teams-tests-").FullName;

    /// <summary>Writes config.json into the folder, with DataPath at folder/data unless set.</summary>
    public static string WriteConfig(string folder, object settings)
    {
        var json = JObject.FromObject(settings);
        json["DataPath"] ??= Path.Combine(folder, "data");
        var path = Path.Combine(folder, "config.json");
        File.WriteAllText(path, json.ToString());
        return path;
    }

    /// <summary>Loads the settings as the program does; returns DataPath, created.</summary>
    public static string Load(object settings)
    {
        Assert.True(ConfigUtil.LoadFromArgs(["--config", WriteConfig(NewFolder(), settings)]));
        Assert.True(ConfigUtil.LoadConfig());
        return Directory.CreateDirectory(ConfigUtil.DataPath).FullName;
    }

    public static object Smtp(int? port = null, string hostMachine = "test-host") => new
    {
        Host = "127.0.0.1",
        Port = port ?? int.Parse(Environment.GetEnvironmentVariable("SMTP_PORT")!),
        EnableSsl = false,
        Email = "checks@localhost",
        Password = "",
        Recipients = new[] { "admin@localhost" },
        HostMachine = hostMachine
    };

    /// <summary>What the SMTP server has printed, once it holds the text looked for (or after 10 s).</summary>
    public static string SmtpLog(string lookedFor)
    {
        var path = Path.Combine(Environment.GetEnvironmentVariable("STUB_STATE")!, "smtp.log");
        var log = File.ReadAllText(path);
        for (var i = 0; i < 100 && !log.Contains(lookedFor); i++, Thread.Sleep(100))
            log = File.ReadAllText(path);
        return log;
    }

    /// <summary>What the action prints to the console; after it the log goes to the console from Info up.</summary>
    public static async Task<string> CaptureConsole(Func<Task> action)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            await action();
        }
        finally
        {
            Console.SetOut(console);
            LogUtil.Init(true, false, "log.txt", LogLevel.Info, LogLevel.Info);
        }

        return output.ToString();
    }

    /// <summary>Starts the program in the folder; its output gathers in the builder.</summary>
    public static Process Start(string folder, StringBuilder output, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TeamsUpdated.dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    public static string Run(string folder, params string[] args)
    {
        var output = new StringBuilder();
        using var process = Start(folder, output, args);
        Assert.True(process.WaitForExit(TimeSpan.FromMinutes(5)));
        process.WaitForExit();
        return output.ToString();
    }

    private static string FindStubData()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "data")))
            folder = folder.Parent!;
        return Path.Combine(folder.FullName, "stubs", "data");
    }
}
