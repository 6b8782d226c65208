using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using ETPreferences;
using Xunit;

// The app's tests share one process-wide user:// folder, the app's single-instance mutex and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Repo
{
    public static readonly string Src = Host.ProjectDir();
    public static readonly string Root = Path.GetDirectoryName(Src);
    public static readonly string SampleModel = Path.Combine(Root, "stubs/Backend/data/tester/2025-06-01_12-00-00/gaze.model");
    /// <summary>
    /// AppContext.BaseDirectory is bin/&lt;Config&gt;/net10.0, so the parent's name is the build
    /// configuration, and the stub programs are looked up in the same configuration.
    /// </summary>
    private static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        Directory.SetCurrentDirectory(Src);
    }

    public static string Output(string project) => Path.Combine(Root, "stubs", project, "bin", Config, "net10.0", project + ".dll");

    public static string TempDir()
    {
        // A new GUID per call means each call gets a new, empty directory.
        string dir = Path.Combine(Path.GetTempPath(), "beyond-et-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Binding to port 0 lets the OS pick a port; the socket closes on return so the caller can
        // bind it.
        return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
    }

    public static string SettingsFile(string xdgDataHome) =>
        Path.Combine(xdgDataHome, "godot/app_userdata/Beyond Eyetracking/et_settings.json");

    public static ET_Preferences ReadSettings(string xdgDataHome) =>
        JsonSerializer.Deserialize<ET_Preferences>(File.ReadAllText(SettingsFile(xdgDataHome)));
}

// A program started from its build output, with its output collected and lines typed into it.
sealed class Proc : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public Proc(string project, string args, string xdgDataHome = null, string videoDevices = null, string bigeyeFrames = null)
    {
        // The quotes keep a path with spaces as one argument.
        var info = new ProcessStartInfo("dotnet", $"\"{Repo.Output(project)}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Repo.Root,
        };
        if (xdgDataHome != null)
            info.Environment["XDG_DATA_HOME"] = xdgDataHome;
        if (videoDevices != null)
            info.Environment["VIDEO4LINUX_DIR"] = videoDevices;
        if (bigeyeFrames != null)
            info.Environment["BIGEYE_FRAMES"] = bigeyeFrames;
        _process = Process.Start(info);
        // Both streams go into one buffer; the handlers run on pool threads, hence the lock.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        // The handlers are attached before reading starts, and output written before then waits in
        // the pipe.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Type(params string[] lines)
    {
        foreach (var line in lines)
        {
            _process.StandardInput.WriteLine(line);
            Thread.Sleep(150);
        }
    }

    /// <summary>
    /// Counts occurrences by the change in length: "aXbXc" with "X" gives (5 - 3) / 1 = 2. Empty
    /// text throws DivideByZeroException.
    /// </summary>
    public int Count(string text) => (Output.Length - Output.Replace(text, "").Length) / text.Length;

    // Waits until the output holds `text` `count` times; returns the output from where the wait began.
    public string WaitFor(string text, int count = 1, int seconds = 30)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (Count(text) < count)
        {
            // A program that has exited fails at once instead of waiting out the deadline.
            if (DateTime.Now > deadline || _process.HasExited)
                throw new TimeoutException($"\"{text}\" x{count} not seen; output:\n{Output}");
            Thread.Sleep(50);
        }
        return Output;
    }

    public bool WaitForExit(int seconds = 30)
    {
        bool exited = _process.WaitForExit(seconds * 1000);
        // The overload with no timeout also waits until the redirected output has been read to the
        // end.
        if (exited) _process.WaitForExit();
        return exited;
    }

    public string Quit()
    {
        Type("quit");
        Assert.True(WaitForExit(), "no exit after quit:\n" + Output);
        return Output;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not just the dotnet host.
        if (!_process.HasExited)
            _process.Kill(true);
        _process.Dispose();
    }
}

// The backend stand-in on a free loopback port, with its own copy of the shipped data (not of a run's uploads and jobs).
public sealed class Backend : IDisposable
{
    private readonly Proc _process;
    public readonly string Data = Repo.TempDir();
    public readonly string Url;

    public Backend()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(Repo.Root, "stubs/Backend/data"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(Data, Path.GetRelativePath(Path.Combine(Repo.Root, "stubs/Backend/data"), file));
            // Uploads and the job list are not copied, so each fixture starts with none, which the
            // single-upload asserts depend on.
            if (copy.Contains("/uploads/") || copy.EndsWith("/jobs.json"))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        int port = Repo.FreePort();
        Url = $"http://127.0.0.1:{port}";
        _process = new Proc("Backend", $"--port {port} --data \"{Data}\"");
        // The constructor blocks until the backend is listening, so Url works as soon as the
        // fixture exists.
        _process.WaitFor("Backend listening");
    }

    public void Dispose() => _process.Dispose();
}
