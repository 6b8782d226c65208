using System.Text.Json;
using BSEnroll;
using ETPreferences;
using Godot;
using Xunit;

// The camera without a device, model downloads, and profiling.
public class PartsTests : IClassFixture<Backend>
{
    private readonly Backend _backend;

    public PartsTests(Backend backend) => _backend = backend;

    [Fact]
    public async Task CameraManagerWithoutADeviceFailsEachStepAndRefusesASecondSearch()
    {
        var tree = new SceneTree(_ => new CameraManager());
        tree.Start("");
        var camera = (CameraManager)tree.CurrentScene;
        Assert.False(await camera.InitializeCamera());
        Assert.Null(camera.GetCameraFrame());
        Assert.False(camera.ResetCamera());

        var errors = new StringWriter();
        var console = Console.Error;
        // Console.Error is restored in the finally block even if the search throws.
        Console.SetError(errors);
        try
        {
            camera.StartCameraSearch();
            camera.StartCameraSearch();
        }
        finally
        {
            // Finish runs before the console is restored, so errors written during shutdown are
            // captured too.
            tree.Finish();
            Console.SetError(console);
        }
        Assert.Contains("Not starting another search since one is already running.", errors.ToString());
        Assert.False(camera.CameraProcessTaken);
    }

    [Fact]
    public async Task ModelDownloadReplacesOlderVariantsAndAModelOnDiskIsReadyAsItIs()
    {
        ET_Preferences.Instance.backend_url = _backend.Url;
        UserDataManager.Instance.TestingToken = "test-token-1234";
        File.Copy(Repo.SampleModel, Path.Combine(_backend.Data, "tester/2025-06-01_12-00-00/gaze(2).model"));
        string models = ProjectSettings.GlobalizePath("user://models");
        Directory.CreateDirectory(models);
        // The "(1)" and unnumbered files share the selected model's name and should be deleted;
        // "other" has a different name and should stay.
        string older = Path.Combine(models, "2025-06-01_12-00-00_gaze(1).model");
        string unnumbered = Path.Combine(models, "2025-06-01_12-00-00_gaze.model");
        string other = Path.Combine(models, "2025-06-01_12-00-00_other.model");
        File.WriteAllText(older, "older");
        File.WriteAllText(unnumbered, "older");
        File.WriteAllText(other, "other");

        var manager = new ModelDownloadManager();
        var ready = new List<string>();
        manager.ModelReady += ready.Add;
        manager.OnModelSelected("tester/2025-06-01_12-00-00/gaze(2).model");
        // Polls for up to 200 × 50 ms = 10 s.
        for (int i = 0; i < 200 && ready.Count == 0; i++)
            await Task.Delay(50);

        string downloaded = Path.Combine(models, "2025-06-01_12-00-00_gaze(2).model");
        Assert.Equal([downloaded], ready);
        Assert.Equal(File.ReadAllBytes(Repo.SampleModel), File.ReadAllBytes(downloaded));
        Assert.False(File.Exists(older));
        Assert.False(File.Exists(unnumbered));
        Assert.True(File.Exists(other));

        manager.OnModelSelected(other);
        // A model already on disk is reported at once; there is no wait before this check.
        Assert.Equal([downloaded, other], ready);
    }

    [Fact]
    public void ProfilingWritesEachScopeOfTheSessionAsATraceEvent()
    {
        string file = Path.Combine(Repo.TempDir(), "trace.json");
        Instrumentor.Get().BeginSession("Tests", file);
        using (Profiling.ProfileScope("scope"))
            Thread.Sleep(20);
        Assert.Equal(42, ((Func<int>)(() => 42)).ProfileFunction("function"));
        var worker = new Thread(() => ((Action)(() => Thread.Sleep(5))).ProfileAction("action"));
        worker.Start();
        worker.Join();
        Profiling.Enabled = false;
        using (Profiling.ProfileScope("disabled")) { }
        Profiling.Enabled = true;
        Instrumentor.Get().EndSession();
        // Neither this scope nor the disabled one appears in the trace.
        using (Profiling.ProfileScope("after the session")) { }

        using var trace = JsonDocument.Parse(File.ReadAllText(file));
        var events = trace.RootElement.GetProperty("traceEvents").EnumerateArray().ToList();
        Assert.Equal(["scope", "function", "action"], events.Select(e => e.GetProperty("name").GetString()));
        Assert.All(events, e => Assert.Equal("X", e.GetProperty("ph").GetString()));
        // Durations are in microseconds, so a 20 ms sleep lasts at least 20 000.
        Assert.InRange(events[0].GetProperty("dur").GetInt64(), 20_000, 2_000_000);
        // The worker thread's scope is tagged with its own thread id.
        Assert.NotEqual(events[0].GetProperty("tid").GetInt32(), events[2].GetProperty("tid").GetInt32());
    }
}
