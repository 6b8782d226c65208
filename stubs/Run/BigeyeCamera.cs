// Stand-in for the Bigeye eye camera (a device these machines lack; DirectShow capture is Windows-only): while
// $BIGEYE_FRAMES names an OpenCV image-sequence pattern or a video file (800x400, both eyes side by side), each
// CameraManager whose open has just failed (CameraProcessTaken, no capture) is handed a capture of those frames, in
// the state SetupCamera's success leaves. The app's own retry (its camera search, the next start) then finds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
            Capture.SetValue(camera, new VideoCapture(frames));
            ProcessTaken.SetValue(camera, false);
            Initialized.SetValue(camera, true);
            GD.Print($"Bigeye camera stand-in: playing {frames}");
        }
    }

    private static IEnumerable<Node> Descendants(Node node) =>
        node.Children.SelectMany(child => Descendants(child).Prepend(child));
}
