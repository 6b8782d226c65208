using System.Text.Json;
using ETPreferences;
using Xunit;

// The app as a user runs it: the host program with typed lines, a fresh user:// folder, the backend stand-in.
public class AppTests : IClassFixture<Backend>
{
    private const string Token = "test-token-1234";
    private const string Ui = "=== UI ===";
    private readonly Backend _backend;

    public AppTests(Backend backend) => _backend = backend;

    private string NewUser(Action<ET_Preferences> settings = null)
    {
        string xdgDataHome = Repo.TempDir();
        var preferences = new ET_Preferences { backend_url = _backend.Url };
        settings?.Invoke(preferences);
        Directory.CreateDirectory(Path.GetDirectoryName(Repo.SettingsFile(xdgDataHome)));
        File.WriteAllText(Repo.SettingsFile(xdgDataHome), JsonSerializer.Serialize(preferences));
        return xdgDataHome;
    }

    private static Proc Start(string xdgDataHome, string args = "") => new Proc("Run", args, xdgDataHome);

    [Fact]
    public void StartJoinsEveryPartAndWritesTheProfilingSessionAtExit()
    {
        string user = NewUser();
        string results = Path.Combine(Repo.Src, "results.json");
        // Deleting the file first means the checks below read what this run wrote at exit, not a
        // file left by an earlier run.
        File.Delete(results);
        using (var app = Start(user))
        {
            app.WaitFor(Ui);
            string output = app.Quit();
            // With default preferences, VRChat OSC is on and the VRCFT consumer and viewer are
            // off.
            Assert.Contains("GazeEstimation initialized successfully", output);
            Assert.Contains("Disabled VRCFT Consumer", output);
            Assert.Contains("Disabled Debug Viewer", output);
            Assert.Contains("[x] VRChat OSC", output);
            Assert.Contains("Ending session", output);
        }
        using (var trace = JsonDocument.Parse(File.ReadAllText(results)))
            Assert.Equal(JsonValueKind.Array, trace.RootElement.GetProperty("traceEvents").ValueKind);

        // Starting again after the first process has quit must not hit the single-instance check.
        using var again = Start(user);
        again.WaitFor(Ui);
        Assert.DoesNotContain("already running", again.Quit());
    }

    [Fact]
    public void SecondStartShowsTheErrorDialogWithoutUiAndQuitsWhenConfirmed()
    {
        string user = NewUser();
        using var first = Start(user);
        first.WaitFor(Ui);

        using var second = Start(user);
        second.WaitFor("Beyond Eyetracking is already running.");
        // An empty line confirms the open AcceptDialog, and its confirmation makes this instance
        // quit.
        second.Type("");
        Assert.True(second.WaitForExit());
        // The second instance must show its dialog without ever drawing the UI.
        Assert.DoesNotContain(Ui, second.Output);

        // The first instance is still running here, and an enrollment start must report failure
        // instead of going ahead.
        using var enrollment = Start(user, $"--user-id tester --token {Token} --enroll 1");
        enrollment.WaitFor("Failed to start enrollment!");
        first.Quit();
    }

    [Fact]
    public void CameraCheckBoxSearchesEverySecondUntilReleasedAndIsSaved()
    {
        string user = NewUser(settings => settings.camera_enabled = false);
        using var app = Start(user);
        app.WaitFor("[ ] Camera Enabled");

        // The host takes one typed line per frame. A key is pressed in one frame and released in
        // the next, so each line is one tap.
        app.Type("key UpArrow", "key Space");
        app.WaitFor("Camera enabled: True");
        // A 2 s wait for the retry message fits a search made once a second.
        app.WaitFor("Failed to find eyetracking cameras. Trying again...", 2);
        Assert.True(Repo.ReadSettings(user).camera_enabled);

        app.Type("key Space");
        app.WaitFor("Camera released");
        // Once the camera is released, 1.5 s is longer than the search interval, so any further
        // search would raise the count.
        int searches = app.Count("Attempting to find eyetracking cameras");
        Thread.Sleep(1500);
        Assert.Equal(searches, app.Count("Attempting to find eyetracking cameras"));
        Assert.False(Repo.ReadSettings(user).camera_enabled);
        app.Quit();
    }

    [Fact]
    public void ABigeyeCameraThatCannotBeOpenedShowsTheRedErrorWhileSearching()
    {
        string devices = Repo.TempDir();
        // This folder's video0 is named "Bigeye Camera", so the search finds it at index 0, though
        // no device there can be opened.
        Directory.CreateDirectory(Path.Combine(devices, "video0"));
        File.WriteAllText(Path.Combine(devices, "video0/name"), "Bigeye Camera\n");
        using var app = new Proc("Run", "", NewUser(settings => settings.camera_enabled = false), devices);
        app.WaitFor("[ ] Camera Enabled");
        // The red error must not appear before a search has run.
        Assert.DoesNotContain("! Failed to start eyetracking cameras", app.Output);
        app.Type("key UpArrow", "key Space");
        app.WaitFor("Found Bigeye camera at index 0");
        app.WaitFor("! Failed to start eyetracking cameras. Is another app using it?");
        app.Quit();
    }

    [Fact]
    public void BigeyeFramesReachVRChatAsTheNetworksGazeUntilTheCameraIsTurnedOff()
    {
        const string Gaze = "/tracking/eye/LeftRightPitchYaw ,ffff";
        string model = Path.Combine(Repo.TempDir(), "2025-06-01_12-00-00_gaze.model");
        File.Copy(Repo.SampleModel, model);
        // Port 9000 is where the app sends to VRChat.
        using var vrchat = new Proc("OscReceiver", "9000");
        vrchat.WaitFor("OSC receiver listening");
        string user = NewUser(settings => { settings.downloaded_models.Add(model); settings.selected_model = model; });
        using var app = new Proc("Run", "", user, bigeyeFrames: "stubs/Run/bigeye.mp4");
        vrchat.WaitFor(Gaze, 20);
        // The last frame's top-left corner is black, 20 s into the video.
        app.WaitFor("Attempting to reset camera via HID command", seconds: 45);

        app.Type("key UpArrow", "key Space");
        app.WaitFor("Camera enabled: False");
        // This pause lets messages already sent arrive before counting. After it, no new gaze may
        // come in 1.5 s.
        Thread.Sleep(300);
        int sent = vrchat.Count(Gaze);
        Thread.Sleep(1500);
        Assert.Equal(sent, vrchat.Count(Gaze));
        var gazes = vrchat.Output.Split('\n').Where(line => line.StartsWith(Gaze)).ToList();
        // More than ten distinct lines shows the gaze follows the frames instead of repeating one
        // value.
        Assert.True(gazes.Distinct().Count() > 10);
        Assert.DoesNotContain(gazes, line => line.Contains("NaN"));
        app.Quit();
    }

    [Fact]
    public void OutputCheckBoxesAreAppliedSavedAndComeBackAtTheNextStart()
    {
        string user = NewUser();
        using (var app = Start(user))
        {
            app.WaitFor(Ui);
            // Each DownArrow moves keyboard navigation one item. Space toggles the checkbox it
            // lands on.
            app.Type("key DownArrow", "key Space");
            app.WaitFor("Disabled VRChat Consumer");
            app.Type("key DownArrow", "key DownArrow", "key Space");
            app.WaitFor("Enabled Debug Viewer");
            app.Quit();
        }
        var saved = Repo.ReadSettings(user);
        Assert.False(saved.submit_to_vrchat_osc);
        Assert.True(saved.submit_to_viewer);

        using var restarted = Start(user);
        string output = restarted.WaitFor(Ui);
        Assert.Contains("[ ] VRChat OSC", output);
        Assert.Contains("[x] Viewer", output);
        Assert.Contains("Disabled VRChat Consumer", restarted.Quit());
    }

    [Fact]
    public void TokenShowsTheUsersModelsAndTheChosenModelIsLoadedAgainAtTheNextStart()
    {
        string user = NewUser();
        using (var app = Start(user))
        {
            app.WaitFor(Ui);
            // The first token is rejected with 401, and that refusal must be reported without
            // ending the app.
            app.Type("key DownArrow", "key DownArrow", "key DownArrow", "key DownArrow", "key Enter", "text wrong-token", "key Enter");
            app.WaitFor("Testing token refused by the backend (401)");
            // The token comes in through the clipboard, which ImGui reads from the display server,
            // instead of being typed.
            app.Type("clip " + Token, "key RightArrow", "key Space");
            app.WaitFor("User ID: tester");
            app.WaitFor("Available Models (1)");

            app.Type("key DownArrow", "key Space", "key Space");
            app.WaitFor("Neural network model loaded successfully");
            app.Quit();
        }
        var saved = Repo.ReadSettings(user);
        Assert.Equal(Token, saved.user_testing_token);
        Assert.Equal("tester/2025-06-01_12-00-00/gaze.model", saved.selected_model);
        // The chosen model must be downloaded to a file that exists.
        Assert.True(File.Exists(Assert.Single(saved.downloaded_models)));

        using var restarted = Start(user);
        restarted.WaitFor("Neural network model loaded successfully");
        restarted.WaitFor("User ID: tester");
        // At restart the saved model is loaded from its file, with no new download.
        Assert.DoesNotContain("downloading", restarted.Quit());
    }

    [Fact]
    public void WithoutAUserTheModelsDownloadedBeforeAreOfferedOnceAndAShorterListOfAUserClearsTheChoice()
    {
        string folder = Repo.TempDir();
        string[] models = [Path.Combine(folder, "2025-06-01_12-00-00_gaze.model"), Path.Combine(folder, "2025-07-01_12-00-00_gaze.model")];
        foreach (var model in models)
            File.Copy(Repo.SampleModel, model);
        using var app = Start(NewUser(settings => { foreach (var model in models) settings.downloaded_models.Add(model); }));
        app.WaitFor("Available Models (2)", seconds: 15);
        app.Type("key DownArrow", "key DownArrow", "key DownArrow", "key DownArrow", "key DownArrow", "key Space", "key DownArrow", "key Space");
        app.WaitFor("Selected model: " + models[1]);
        Assert.Contains("Neural network model loaded successfully", app.Output);

        // The downloaded models are checked again every 5 s; the choice is not made again
        Thread.Sleep(6000);
        // After the 5 s recheck, still exactly one "Selected model" line means the choice was not
        // made again.
        Assert.Equal(1, app.Count("Selected model"));

        // The user's list holds one model, not the chosen one
        app.Type("key UpArrow", "key Enter", "text " + Token, "key Enter");
        app.WaitFor("User ID: tester");
        string output = app.Quit();
        // The user's single model is listed, and the earlier choice is cleared to none.
        Assert.Contains("Available Models (1):\n{ None Selected }", output);
        Assert.DoesNotContain("Unhandled exception", output);
    }

    [Fact]
    public void PerformEnrollmentOpensTheEnrollSceneWhereStartReportsTheMissingCamera()
    {
        using var app = Start(NewUser(settings => settings.user_testing_token = Token));
        app.WaitFor("User ID: tester");
        app.Type("key DownArrow", "key DownArrow", "key DownArrow", "key DownArrow", "key Space");
        app.WaitFor("Click start when you are ready.");
        app.Type("key RightArrow", "key RightArrow", "key Space");
        app.WaitFor("changing to enroll scene");
        app.WaitFor("OpenXR initialized successfully");
        // Leaving the main scene ends its profiling session, as quitting does in the first test.
        Assert.Contains("Ending session", app.Output);

        // The host forwards start and pause to the scene's recording methods only while
        // TestAcquisition is the current scene.
        app.Type("start");
        app.WaitFor("Failed to start recording: Unable to initialize eyetracking cameras.");
        app.Type("pause");
        app.WaitFor("Not recording");
        app.Quit();
    }
}
