using System.IO.Compression;
using BSEnroll;
using ETPreferences;
using Godot;
using OpenCvSharp;
using Xunit;

// Enrollment: the scene's signals, the recording, the frustum it keeps, and the upload that queues training.
public class EnrollmentTests : IClassFixture<Backend>
{
    private readonly Backend _backend;

    public EnrollmentTests(Backend backend) => _backend = backend;

    private static void WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    [Fact]
    public void TestAcquisitionReportsMissingSceneReferencesAndACameraThatCannotStart()
    {
        var errors = new List<string>();
        var results = new List<string>();
        var bare = new TestAcquisition();
        bare.RecordingError += errors.Add;
        var tree = new SceneTree(_ => bare);
        tree.Start("");
        tree.Finish();
        Assert.Equal(["Required scene resources not found."], errors);

        var acquisition = new TestAcquisition { VrCamera = new Camera3D(), XrOrigin = new XROrigin3D(), Target = new Node3D() };
        acquisition.RecordingError += errors.Add;
        acquisition.RecordingResult += results.Add;
        tree = new SceneTree(_ => acquisition);
        tree.Start("");
        acquisition.Wrap_StartRecording();
        WaitUntil(() => errors.Count == 2);
        acquisition.Wrap_StopRecording();
        tree.Finish();
        Assert.Equal("Unable to initialize eyetracking cameras.", errors[1]);
        Assert.Empty(results);
    }

    [Fact]
    public async Task RecordingIsUploadedWithProgressQueuedForTrainingAndCleared()
    {
        Directory.SetCurrentDirectory(Repo.TempDir());
        try
        {
            var headset = XRServer.FindInterface("OpenXR");
            var left = headset.GetProjectionForView(0, 1, 0.05, 4000);
            var right = headset.GetProjectionForView(1, 1, 0.05, 4000);
            var recorder = new DataRecorder("recorded_data");
            recorder.Start();
            using (var frame = new Mat(400, 800, MatType.CV_8UC1, Scalar.All(90)))
                recorder.RecordFrame(frame, 1);
            recorder.RecordEyeData(1, 0.5f, new EyeData(new Vector2(0.25f, 0.5f), new Vector2(0.75f, 0.5f)));
            recorder.RecordFrustum(left, right, 0.05f, 4000f);
            recorder.Cleanup();
            Assert.Contains("1,0.5000,0.250000,0.500000,0.750000,0.500000", File.ReadAllText("recorded_data/eye_data.csv"));
            var frustum = new FrustumLoader();
            Assert.True(frustum.LoadFrustumData());
            Assert.Equal((left, right, 4000f), (frustum.LeftProjection, frustum.RightProjection, frustum.FarClip));

            ET_Preferences.Instance.backend_url = _backend.Url;
            var source = new TestAcquisition();
            var progress = new List<double>();
            source.UploadProgression += progress.Add;
            var tree = new SceneTree(_ => new AcquisitionManager { AcquisitionSource = source });
            tree.Start("");
            var manager = (AcquisitionManager)tree.CurrentScene;

            UserDataManager.Instance.TestingToken = "refused-token";
            Assert.False(await manager.UploadData("tester", null, new UploadProgress { acquisition = source }));
            Assert.True(File.Exists("recorded_data/frames/frame_000001.png"));

            UserDataManager.Instance.TestingToken = "test-token-1234";
            Assert.True(await manager.UploadData("tester", null, new UploadProgress { acquisition = source }));
            tree.Iteration(0);
            tree.Finish();

            Assert.Equal(0, progress.First());
            Assert.Equal(1, progress.Last());
            string upload = Assert.Single(Directory.GetFiles(Path.Combine(_backend.Data, "uploads/tester")));
            using (var zip = ZipFile.OpenRead(upload))
                Assert.Equal(["eye_data.csv", "frames/frame_000001.png", "frustum_data.json"], zip.Entries.Select(e => e.FullName).Order());
            Assert.Contains(Path.GetFileName(upload), File.ReadAllText(Path.Combine(_backend.Data, "jobs.json")));
            Assert.False(Directory.Exists("recorded_data/frames"));
            Assert.True(File.Exists("recorded_data/frustum_data.json"));
        }
        finally
        {
            Directory.SetCurrentDirectory(Repo.Src);
        }
    }

    [Fact]
    public void FrustumLoaderTurnsAProjectedPointBackIntoItsViewAngles()
    {
        var frustum = new FrustumLoader();
        Assert.Equal(Vector2.Zero, frustum.ScreenPositionToViewAngles(new Vector2(0.5f, 0.5f)));
        Assert.True(frustum.LoadFrustumData());
        Assert.False(new FrustumLoader("recorded_data/missing.json").LoadFrustumData());

        var point = new Vector3(0.3f, 0.2f, -1f);
        foreach (bool leftEye in new[] { true, false })
        {
            var angles = frustum.ScreenPositionToViewAngles(frustum.ProjectToScreen(point, Transform3D.Identity, leftEye), leftEye);
            Assert.Equal(MathF.Atan2(0.3f, 1f) * 180 / MathF.PI - (leftEye ? 3.085f : -3.085f), angles.X, 1e-3f);
            Assert.Equal(MathF.Atan2(0.2f, MathF.Sqrt(1.09f)) * 180 / MathF.PI, angles.Y, 1e-3f);
        }
    }

    [Fact]
    public void EyeDataCountsOnlyWhileItIsNotOlderThanTheFrameAllows()
    {
        var processor = new EyeDataProcessor();
        var data = new EyeData { Timestamp = 10f };
        Assert.True(processor.ValidateEyeData(data, 10f));
        Assert.True(processor.ValidateEyeData(data, 10.05f));
        Assert.False(processor.ValidateEyeData(data, 10.2f));
        Assert.False(processor.ValidateEyeData(data, 9.9f));
        Assert.False(processor.ValidateEyeData(null, 10f));
    }
}
