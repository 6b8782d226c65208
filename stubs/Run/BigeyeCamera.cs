// Stand-in for the Bigeye eye camera (a device these machines lack; DirectShow capture is Windows-only): while
// $BIGEYE_FRAMES names an OpenCV image-sequence pattern or a video file (800x400, both eyes side by side), each
// CameraManager whose open has just failed (CameraProcessTaken, no capture) is handed a capture of those frames, in
// the state SetupCamera's success leaves. The app's own retry (its camera search, the next start) then finds it.
// The frames come at the source's frame rate, as from a camera: through a named pipe that a thread fills in time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;
using OpenCvSharp;

public static class BigeyeCamera
{
    private static readonly FieldInfo Capture = Field("_videoCapture"), Initialized = Field("_isInitialized"),
        ProcessTaken = Field("_cameraProcessTaken"), SearchThread = Field("_searchThread");

    private static FieldInfo Field(string name) =>
        typeof(CameraManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

    // Called on each frame with the tree's root.
    public static void HandOver(Node root)
    {
        string frames = Environment.GetEnvironmentVariable("BIGEYE_FRAMES");
        if (string.IsNullOrEmpty(frames))
            return;
        foreach (var camera in Descendants(root).OfType<CameraManager>())
        {
            // A search is handed the camera between two attempts, not in the middle of one.
            if (!camera.CameraProcessTaken || Capture.GetValue(camera) != null ||
                SearchThread.GetValue(camera) is Thread { ThreadState: ThreadState.Running })
                continue;
            Capture.SetValue(camera, Paced(frames));
            ProcessTaken.SetValue(camera, false);
            Initialized.SetValue(camera, true);
            GD.Print($"Bigeye camera stand-in: playing {frames}");
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string path, uint mode);

    // A capture of a named pipe whose Grab waits for each frame. The source is opened here, before the pipe:
    // OpenCV's FFmpeg backend holds one lock while the pipe's open waits for its first frame.
    private static VideoCapture Paced(string frames)
    {
        string pipe = Path.Combine(Path.GetTempPath(), $"bigeye-{Guid.NewGuid():N}");
        if (mkfifo(pipe, 0b110_000_000) != 0)
            throw new IOException($"mkfifo {pipe}: error {Marshal.GetLastWin32Error()}");
        var source = new VideoCapture(frames);
        new Thread(() => Play(source, pipe)) { IsBackground = true }.Start();
        return new VideoCapture(pipe, VideoCaptureAPIs.FFMPEG);
    }

    // Writes frame n into the pipe as BMP (every pixel kept) at n / fps seconds, until the source ends (the pipe
    // closes and the app's read fails) or the app releases the capture (the write fails: broken pipe).
    private static void Play(VideoCapture source, string pipe)
    {
        long start = Environment.TickCount64;
        try
        {
            using var stream = new FileStream(pipe, FileMode.Open, FileAccess.Write);
            using var frame = new Mat();
            for (int n = 0; source.Read(frame) && !frame.Empty(); n++)
            {
                Thread.Sleep(Math.Max(0, (int)(n * 1000 / source.Fps - (Environment.TickCount64 - start))));
                stream.Write(frame.ImEncode(".bmp"));
                stream.Flush();
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            source.Dispose();
            File.Delete(pipe);
        }
    }

    private static IEnumerable<Node> Descendants(Node node) =>
        node.Children.SelectMany(child => Descendants(child).Prepend(child));
}
