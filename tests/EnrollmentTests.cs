using System.IO.Compression;
using BSEnroll;
using ETPreferences;
using Godot;
using Xunit;

// Enrollment: the scene's signals, the recording, the frustum it keeps, and the upload that queues training.
public class EnrollmentTests : IClassFixture<Backend>
{
    private readonly Backend _backend;

    public EnrollmentTests(Backend backend) => _backend = backend;

    // Frames of the tree as the host runs them, the Bigeye camera's stand-in included, until the condition holds.
    private static void RunUntil(SceneTree tree, Func<bool> condition)
    {
        // About 500 frames at 0.02 s each plus a 20 ms sleep caps the wait at roughly ten seconds
        // or more.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            tree.Iteration(0.02);
            BigeyeCamera.HandOver(tree.Root);
            Thread.Sleep(20);
        }
        // Checked again after the loop so that running out of frames fails the test instead of
        // passing quietly.
        Assert.True(condition());
    }

    [Fact]
    public void TestAcquisitionReportsMissingSceneReferences()
    {
        var errors = new List<string>();
        // None of VrCamera, XrOrigin or Target is set.
        var bare = new TestAcquisition();
        bare.RecordingError += errors.Add;
        var tree = new SceneTree(_ => bare);
        tree.Start("");
        tree.Finish();
        // A single message, not one for each missing reference.
        Assert.Equal(["Required scene resources not found."], errors);
    }

    [Fact]
    public async Task RecordingOfTheCameraIsUploadedWithProgressQueuedForTrainingAndCleared()
    {
        // A fresh working directory keeps recorded_data relative to this run; the finally block
        // restores Repo.Src, the directory the module initializer set.
        Directory.SetCurrentDirectory(Repo.TempDir());
        // Cleared in the finally block so later tests do not read frames from this video.
        Environment.SetEnvironmentVariable("BIGEYE_FRAMES", Path.Combine(Repo.Root, "stubs/Run/bigeye.mp4"));
        try
        {
            ET_Preferences.Instance.backend_url = _backend.Url;
            // The backend accepts this token, and the login gives UserId "tester", which names the
            // upload folder.
            UserDataManager.Instance.TestingToken = "test-token-1234";
            // The headset looks sideways, along +X
            var camera = new Camera3D { Transform = new Transform3D(new Basis(new(0, 0, 1), new(0, 1, 0), new(-1, 0, 0)), new Vector3()) };
            var acquisition = new TestAcquisition { VrCamera = camera, XrOrigin = new XROrigin3D(), Target = new Node3D() };
            var errors = new List<string>();
            var statuses = new List<string>();
            var progress = new List<double>();
            acquisition.RecordingError += errors.Add;
            acquisition.UploadStatus += statuses.Add;
            acquisition.UploadProgression += progress.Add;
            var tree = new SceneTree(_ => acquisition);
            tree.Start("");
            // Recording waits for the login, because the upload goes under uploads/<UserId>.
            RunUntil(tree, () => UserDataManager.Instance.UserId == "tester");

            // The first start finds the camera busy; the stand-in hands it over to the next.
            acquisition.Wrap_StartRecording();
            RunUntil(tree, () => errors.Count == 1);
            acquisition.Wrap_StartRecording();
            // At least two frames, so the CSV row check below has something to count.
            RunUntil(tree, () => Directory.Exists("recorded_data/frames") && Directory.GetFiles("recorded_data/frames").Length >= 2);
            var headset = XRServer.FindInterface("OpenXR");
            var size = headset.GetRenderTargetSize();
            var frustum = new FrustumLoader();
            Assert.True(frustum.LoadFrustumData());
            // View 1 is the right eye; the aspect ratio comes from the headset's render target.
            Assert.Equal(headset.GetProjectionForView(1, size.X / size.Y, camera.Near, camera.Far), frustum.RightProjection);
            var manager = acquisition.GetNode<AcquisitionManager>("AcquisitionManager");
            // Only X and Z are compared; height is left out.
            Assert.Equal((-1.5f, 0f), (manager.GlobalPosition.X, manager.GlobalPosition.Z));

            acquisition.Wrap_StopRecording();
            RunUntil(tree, () => statuses.Count == 2);
            // The only error is still the one from the first start.
            Assert.Equal(["Unable to initialize eyetracking cameras."], errors);
            Assert.Equal(["Uploading", "Success"], statuses);
            Assert.Equal(0, progress.First());
            Assert.Equal(1, progress.Last());
            string upload = Assert.Single(Directory.GetFiles(Path.Combine(_backend.Data, "uploads/tester")));
            using (var zip = ZipFile.OpenRead(upload))
            {
                var frames = zip.Entries.Count(entry => entry.FullName.StartsWith("frames/frame_"));
                using var eyeData = new StreamReader(zip.GetEntry("eye_data.csv").Open());
                // One header row plus one row per frame; Trim stops a trailing newline from adding
                // an empty row.
                Assert.Equal(frames + 1, eyeData.ReadToEnd().Trim().Split('\n').Length);
                Assert.NotNull(zip.GetEntry("frustum_data.json"));
            }
            // The job list naming the upload is what shows it was queued for training.
            Assert.Contains(Path.GetFileName(upload), File.ReadAllText(Path.Combine(_backend.Data, "jobs.json")));
            // After the upload the frames are deleted, but the frustum file stays.
            Assert.False(Directory.Exists("recorded_data/frames"));
            Assert.True(File.Exists("recorded_data/frustum_data.json"));

            UserDataManager.Instance.TestingToken = "refused-token";
            // With a refused token UploadData returns false, and the count below shows nothing new
            // was stored.
            Assert.False(await manager.UploadData("tester", null, new UploadProgress { acquisition = acquisition }));
            tree.Finish();
            Assert.Single(Directory.GetFiles(Path.Combine(_backend.Data, "uploads/tester")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BIGEYE_FRAMES", null);
            Directory.SetCurrentDirectory(Repo.Src);
        }
    }

    [Fact]
    public void FrustumLoaderTurnsAProjectedPointBackIntoItsViewAngles()
    {
        var frustum = new FrustumLoader();
        // Before any data is loaded, the screen centre maps to zero angles.
        Assert.Equal(Vector2.Zero, frustum.ScreenPositionToViewAngles(new Vector2(0.5f, 0.5f)));
        Assert.True(frustum.LoadFrustumData());
        // A missing file gives false rather than an exception.
        Assert.False(new FrustumLoader("recorded_data/missing.json").LoadFrustumData());

        var point = new Vector3(0.3f, 0.2f, -1f);
        foreach (bool leftEye in new[] { true, false })
        {
            var angles = frustum.ScreenPositionToViewAngles(frustum.ProjectToScreen(point, Transform3D.Identity, leftEye), leftEye);
            // atan2(0.3, 1) ≈ 16.70°, and the two eyes are offset by 3.085° in opposite
            // directions: left ≈ 13.61°, right ≈ 19.78°.
            Assert.Equal(MathF.Atan2(0.3f, 1f) * 180 / MathF.PI - (leftEye ? 3.085f : -3.085f), angles.X, 1e-3f);
            // Pitch is taken against the horizontal distance √(0.3² + 1²) = √1.09 ≈ 1.044, so
            // atan2(0.2, 1.044) ≈ 10.84°.
            Assert.Equal(MathF.Atan2(0.2f, MathF.Sqrt(1.09f)) * 180 / MathF.PI, angles.Y, 1e-3f);
        }
    }

    [Fact]
    public void EyeDataCountsOnlyWhileItIsNotOlderThanTheFrameAllows()
    {
        var processor = new EyeDataProcessor();
        var data = new EyeData { Timestamp = 10f };
        Assert.True(processor.ValidateEyeData(data, 10f));
        // 0.05 s later still counts and 0.2 s later does not; a timestamp after the frame time and
        // a null both fail.
        Assert.True(processor.ValidateEyeData(data, 10.05f));
        Assert.False(processor.ValidateEyeData(data, 10.2f));
        Assert.False(processor.ValidateEyeData(data, 9.9f));
        Assert.False(processor.ValidateEyeData(null, 10f));
    }
}
