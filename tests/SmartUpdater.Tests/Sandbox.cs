using System.Diagnostics;
using System.Reflection;

// The dashboard and the work windows share one WinForms message queue per thread; one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartUpdater.Tests;

/// <summary>
/// One sandbox folder per test: the program's home, data, config and temp folders and the
/// stand-ins' state (stubs/samples copied in). Out of process, start.sh runs the program in it; in
/// process, Enter points this process's folders at it (Mono reads the temp path only once, so that
/// one stays the run's sandbox that test.sh made).
/// </summary>
internal sealed class Sandbox
{
    public static readonly string RepoRoot = FindRepoRoot();

    public readonly string Root;
    public readonly string Home;
    public readonly string Data;
    public readonly string Temp;
    public readonly string StandIns;

    public Sandbox(string name)
    {
        string boxes = Environment.GetEnvironmentVariable("SANDBOXES") ?? Path.Combine(Path.GetTempPath(), "boxes");
        Root = Path.Combine(boxes, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Home = Path.Combine(Root, "home");
        Data = Path.Combine(Root, "data");
        Temp = Path.Combine(Root, "tmp");
        StandIns = Path.Combine(Home, "stand-ins");
        foreach (string folder in new[] { StandIns, Data, Temp, Path.Combine(Root, "config"), Path.Combine(Root, "Windows") })
            Directory.CreateDirectory(folder);
        foreach (string sample in Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "samples")))
            File.Copy(sample, Path.Combine(StandIns, Path.GetFileName(sample)));
    }

    /// <summary>The program's data folder (Paths.DataDirectory) and its logs.</summary>
    public string AppData => Path.Combine(Data, "IxlaNo");
    public string Logs => Path.Combine(AppData, "logs");

    public string[] State(string file) => File.ReadAllLines(Path.Combine(StandIns, file));

    public string NewestLog(string pattern)
    {
        string[] files = Directory.Exists(Logs) ? Directory.GetFiles(Logs, pattern) : [];
        return files.Length == 0 ? "" : File.ReadAllText(files.OrderBy(file => file).Last());
    }

    /// <summary>Starts the program the README way, with start.sh, in this sandbox.</summary>
    public Process Start(params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(RepoRoot, "start.sh"), string.Join(" ", args.Select(ArgumentQuoter.Quote))) { UseShellExecute = false };
        info.EnvironmentVariables["SANDBOX"] = Root;
        return Process.Start(info)!;
    }

    /// <summary>Runs a mode that exits by itself and returns its exit code.</summary>
    public int Run(params string[] args)
    {
        using Process process = Start(args);
        if (!process.WaitForExit(180000))
        {
            process.Kill();
            throw new TimeoutException("The program did not exit: " + string.Join(" ", args));
        }
        return process.ExitCode;
    }

    /// <summary>Runs a window until the condition holds, then closes it (it waits for the user).</summary>
    public void RunUntil(Func<bool> done, string what, params string[] args)
    {
        using Process process = Start(args);
        try { Wait(done, what, () => Assert.False(process.HasExited, "The program exited early: " + what)); }
        finally { if (!process.HasExited) process.Kill(); process.WaitForExit(); }
    }

    /// <summary>
    /// Runs a mode that stops at a message box and answers it with Enter (xdotool, on the Xvfb
    /// display), returning the exit code.
    /// </summary>
    public int RunAnswering(params string[] args)
    {
        using Process process = Start(args);
        for (int second = 0; second < 60 && !process.WaitForExit(1000); second++)
            Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false })!.WaitForExit();
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Points this process's home, data, config and TEMP/TMP folders at the sandbox.</summary>
    public Sandbox Enter()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("TEMP", Temp);
        Environment.SetEnvironmentVariable("TMP", Temp);
        return this;
    }

    /// <summary>Waits for a condition, pumping this thread's window messages meanwhile.</summary>
    public static void Wait(Func<bool> done, string what, Action? check = null, int seconds = 120)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (!done())
        {
            check?.Invoke();
            if (timer.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Timed out waiting for: " + what);
            Application.DoEvents();
            Thread.Sleep(50);
        }
        Application.DoEvents();
    }

    /// <summary>Reads a private field of a window, the way its own handlers reach it.</summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    public static void SetField(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    /// <summary>Calls a private method of a window (or, given a Type, a static one).</summary>
    public static object? Call(object target, string name, params object?[] args) =>
        (target as Type ?? target.GetType()).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target is Type ? null : target, args);

    /// <summary>Writes a file and dates it back, so the cleanup rules see it as old.</summary>
    public static string OldFile(string folder, string name, int daysOld)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, new string('x', 2048));
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
        return path;
    }

    private static string FindRepoRoot()
    {
        string? folder = AppDomain.CurrentDomain.BaseDirectory;
        while (folder is not null && !File.Exists(Path.Combine(folder, "start.sh"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder ?? throw new InvalidOperationException("start.sh was not found above the tests.");
    }
}
