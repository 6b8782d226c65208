using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Godot;
using OpenCvSharp;
using Xunit;

// Gaze estimation on the sample model and the outputs it feeds.
public class GazeTests
{
    /// <summary>
    /// Console.Out is put back even if the action throws, so later tests print normally.
    /// </summary>
    private static string Capture(Action action)
    {
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(console); }
        return writer.ToString();
    }

    private static float Printed(string output, string label) =>
        float.Parse(output.Split('\n').First(line => line.Contains(label)).Split(": ")[1], CultureInfo.InvariantCulture);

    // The floats of the one OSC message with this address that the receiver printed.
    private static float[] Received(Proc receiver, string address)
    {
        receiver.WaitFor(address);
        // The pause gives a duplicate time to arrive, so the next line can insist on exactly one
        // message.
        Thread.Sleep(200);
        Assert.Equal(1, receiver.Count(address));
        string line = receiver.Output.Split('\n').Single(l => l.StartsWith(address + " "));
        // The first two fields come before the floats.
        return line.Split(' ').Skip(2).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    }

    private static Proc StartReceiver(int port)
    {
        var receiver = new Proc("OscReceiver", port.ToString());
        // Messages are sent only after the receiver has bound its socket; UDP datagrams sent
        // earlier would be lost.
        receiver.WaitFor("listening");
        return receiver;
    }

    [Fact]
    public void GazeEstimationPrintsTheBrightSpotOfATestImageAndBenchmarksIt()
    {
        // Three iterations keep the benchmark short.
        var tree = new SceneTree(_ => new GazeEstimation { BenchmarkIterations = 3 });
        tree.Start("");
        var gaze = (GazeEstimation)tree.CurrentScene;
        string image = Path.Combine(Repo.TempDir(), "eye.png");
        using (var frame = new Mat(64, 64, MatType.CV_8UC3, Scalar.Black))
        {
            // The square covers pixels 48–49 and 16–17, so its centre is (49, 17); 49/64 = 24.5/32
            // ≈ 0.766 and 17/64 = 8.5/32 ≈ 0.266.
            frame.Rectangle(new Rect(48, 16, 2, 2), Scalar.White, -1);
            Cv2.ImWrite(image, frame);
            // With no model loaded, ProcessFrame returns nothing.
            Assert.Empty(gaze.ProcessFrame(frame, frame));
        }

        gaze.LoadModel(Repo.SampleModel);
        string output = Capture(() => gaze.ProcessTestImage(image));
        tree.Finish();

        // Classes 0 and 2 carry x and classes 1 and 3 carry y; both eyes use the same image.
        Assert.Equal(24.5f / 32, Printed(output, "Class 0:"), 1e-3f);
        Assert.Equal(8.5f / 32, Printed(output, "Class 1:"), 1e-3f);
        Assert.Equal(24.5f / 32, Printed(output, "Class 2:"), 1e-3f);
        Assert.Equal(8.5f / 32, Printed(output, "Class 3:"), 1e-3f);
        Assert.Contains("Average inference time", output);
    }

    private sealed class Producer : EyeTrackingProducer
    {
        public void Produce(EyeTrackingData data) => NotifyObservers(data);
    }

    private sealed class Consumer(string name) : EyeTrackingConsumer(name)
    {
        public readonly List<EyeTrackingData> Received = new();
        protected override void ProcessData(EyeTrackingData data) => Received.Add(data);
    }

    [Fact]
    public void EstimatesFromTheProcessingThreadReachEnabledConsumersOnly()
    {
        var producer = new Producer();
        var enabled = new Consumer("enabled");
        var disabled = new Consumer("disabled") { Enabled = false };
        producer.RegisterObserver(enabled);
        producer.RegisterObserver(disabled);
        // The second registration of the same consumer must not double its deliveries.
        producer.RegisterObserver(enabled);

        var thread = new Thread(() => producer.Produce(new EyeTrackingData { LeftEyeX = 0.3f, Timestamp = 7 }));
        thread.Start();
        // The join comes before the asserts, so the list is complete when it is read.
        thread.Join();

        Assert.Equal(7, Assert.Single(enabled.Received).Timestamp);
        Assert.Empty(disabled.Received);
    }

    [Fact]
    public void VRChatConsumerSendsTheViewAnglesAndNothingWhileDisabled()
    {
        int port = Repo.FreePort();
        using var receiver = StartReceiver(port);
        var consumer = new VRChatConsumer("VRChat Consumer", "127.0.0.1", port);
        var frustum = new FrustumLoader();
        frustum.LoadFrustumData();

        consumer.Enabled = false;
        // Received requires exactly one message, so a send from this disabled update would fail
        // the test.
        consumer.OnEyeDataUpdate(new EyeTrackingData { LeftEyeX = 0.9f, LeftEyeY = 0.9f, RightEyeX = 0.9f, RightEyeY = 0.9f });
        consumer.Enabled = true;
        consumer.OnEyeDataUpdate(new EyeTrackingData { LeftEyeX = 0.25f, LeftEyeY = 0.75f, RightEyeX = 0.6f, RightEyeY = 0.4f });

        var left = frustum.ScreenPositionToViewAngles(new Vector2(0.25f, 0.75f), true);
        var right = frustum.ScreenPositionToViewAngles(new Vector2(0.6f, 0.4f), false);
        // The order sent is left pitch, left yaw, right pitch, right yaw, with Y before X.
        float[] expected = { left.Y, left.X, right.Y, right.X };
        float[] sent = Received(receiver, "/tracking/eye/LeftRightPitchYaw");
        for (int i = 0; i < 4; i++)
            Assert.Equal(expected[i], sent[i], 1e-3f);
    }

    [Fact]
    public void VRChatConsumerFiltersWithTheParametersSetOnIt()
    {
        int port = Repo.FreePort();
        using var receiver = StartReceiver(port);
        var consumer = new VRChatConsumer("VRChat Consumer", "127.0.0.1", port);
        consumer.OnEyeDataUpdate(new EyeTrackingData { LeftEyeX = 0.2f, LeftEyeY = 0.2f });
        receiver.WaitFor("/tracking/eye/LeftRightPitchYaw");

        // A cutoff this high leaves nothing to smooth: the next gaze is sent as it is
        consumer.MinCutoff = 1e6f;
        // The pause makes the next update's time step nonzero.
        Thread.Sleep(100);
        consumer.OnEyeDataUpdate(new EyeTrackingData { LeftEyeX = 0.8f, LeftEyeY = 0.8f });
        receiver.WaitFor("/tracking/eye/LeftRightPitchYaw", 2);

        var frustum = new FrustumLoader();
        frustum.LoadFrustumData();
        var angles = frustum.ScreenPositionToViewAngles(new Vector2(0.8f, 0.8f), true);
        string line = receiver.Output.Split('\n').Last(l => l.StartsWith("/tracking/eye/LeftRightPitchYaw "));
        float[] sent = line.Split(' ').Skip(2).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        // The tolerance is looser than elsewhere because some smoothing may remain.
        Assert.Equal(angles.Y, sent[0], 1e-2f);
        Assert.Equal(angles.X, sent[1], 1e-2f);
    }

    [Fact]
    public void VRCFTConsumerSendsEachEyesDirectionToTheModulePort()
    {
        // This uses the consumer's fixed module port, not a free one.
        using var receiver = StartReceiver(VRCFT.VRCFTConsumer.ModulePort);
        var consumer = new VRCFT.VRCFTConsumer();
        consumer.OnEyeDataUpdate(new EyeTrackingData { LeftEyeX = 0.5f, LeftEyeY = 0.5f, RightEyeX = 0.8f, RightEyeY = 0.2f });
        // Received requires exactly one message per address, so nothing may be sent after Disable.
        consumer.Disable();

        var frustum = new FrustumLoader();
        frustum.LoadFrustumData();
        foreach (var (address, position, leftEye) in new[] { ("/vrcft/eye/left/direction", new Vector2(0.5f, 0.5f), true), ("/vrcft/eye/right/direction", new Vector2(0.8f, 0.2f), false) })
        {
            var angles = frustum.ScreenPositionToViewAngles(position, leftEye);
            float yaw = angles.X * MathF.PI / 180, pitch = angles.Y * MathF.PI / 180;
            float[] direction = Received(receiver, address);
            // This is a unit vector with forward along -Z; zero yaw and zero pitch give (0, 0,
            // -1).
            Assert.Equal(MathF.Sin(yaw) * MathF.Cos(pitch), direction[0], 1e-3f);
            Assert.Equal(MathF.Sin(pitch), direction[1], 1e-3f);
            Assert.Equal(-MathF.Cos(yaw) * MathF.Cos(pitch), direction[2], 1e-3f);
        }
    }

    [Fact]
    public void DebugViewerShowsBothEyeImages()
    {
        using var left = new Mat(100, 200, MatType.CV_8UC3, Scalar.All(40));
        using var right = new Mat(100, 200, MatType.CV_8UC3, Scalar.All(60));
        new DebugViewer().OnEyeDataUpdate(new EyeTrackingData { LeftEyeX = 0.3f, LeftEyeY = 0.6f, RightEyeX = 0.7f, RightEyeY = 0.4f, LeftEyeImage = left, RightEyeImage = right });
        // OpenCV throws for a window that does not exist; ImShow's windows size themselves to the image
        Assert.Equal(1, Cv2.GetWindowProperty("Left Eye", WindowPropertyFlags.AutoSize));
        Assert.Equal(1, Cv2.GetWindowProperty("Right Eye", WindowPropertyFlags.AutoSize));
        Cv2.DestroyAllWindows();
    }

    [Fact]
    public void OneEuroFilterPassesTheFirstValueSmoothesTheNextAndFollowsFastMovesWithBeta()
    {
        var filter = new OneEuroFilter(1.0f, 0.0f, 1.0f);
        Assert.Equal(0.2f, filter.Filter(0.2f, 0f));
        // With cutoff 1 and dt 0.1 s: 1 / (1 + 1/(2π·0.1)) ≈ 0.386, so the filter gives 0.2 +
        // 0.8·0.386 ≈ 0.509.
        float alpha = 1f / (1f + 1f / (2f * MathF.PI * 0.1f));
        float smoothed = filter.Filter(1.0f, 0.1f);
        Assert.Equal(0.2f + 0.8f * alpha, smoothed, 4);
        // The timestamp is repeated, so no time has passed and the previous output is kept.
        Assert.Equal(smoothed, filter.Filter(0.5f, 0.1f));

        var responsive = new OneEuroFilter(1.0f, 10f, 1.0f);
        responsive.Filter(0.2f, 0f);
        // The second argument is beta; at 10 a fast move raises the cutoff and the output follows
        // 1.0 more closely.
        Assert.True(responsive.Filter(1.0f, 0.1f) > smoothed);

        filter.Reset();
        // After Reset, the first value passes through unchanged again.
        Assert.Equal(0.7f, filter.Filter(0.7f, 0.2f));
    }

    [Fact]
    public void OscMessagesArePaddedToFourBytesWithBigEndianFloats()
    {
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var client = new OscClient("127.0.0.1", ((IPEndPoint)socket.Client.LocalEndPoint).Port);
        var sender = new IPEndPoint(IPAddress.Any, 0);

        client.SendMessage("/a/bc", 1.5f);
        // "/a/bc" plus its terminator is 6 bytes, padded to 8; ",f" plus its terminator is 3
        // bytes, padded to 4.
        Assert.Equal("/a/bc\0\0\0,f\0\0"u8.ToArray().Concat(new byte[] { 0x3F, 0xC0, 0, 0 }), socket.Receive(ref sender));

        client.SendMessage("/abc", new Vector3(1f, -2f, 0f));
        // "/abc" already fills 4 bytes, so its required terminator adds a whole block of four zero
        // bytes; the same holds for ",fff".
        Assert.Equal("/abc\0\0\0\0,fff\0\0\0\0"u8.ToArray().Concat(new byte[] { 0x3F, 0x80, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0 }), socket.Receive(ref sender));
        client.Close();
    }
}
