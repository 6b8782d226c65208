using Godot;
using OpenCvSharp;
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

// Records an enrollment under one folder: camera frames as images, eye data as a CSV table,
// and the headset frustum as frustum_data.json (the form FrustumLoader reads)
public class DataRecorder
{
    private const string FramesFolder = "frames";
    private const string EyeDataFile = "eye_data.csv";
    private const string FrustumFile = "frustum_data.json";

    private readonly string _folder;
    private readonly object _lock = new object();
    private StreamWriter _eyeDataWriter;

    public DataRecorder(string folder)
    {
        _folder = folder;
    }

    public void Start()
    {
        Directory.CreateDirectory(Path.Combine(_folder, FramesFolder));
        lock (_lock)
        {
            _eyeDataWriter?.Dispose();
            _eyeDataWriter = new StreamWriter(Path.Combine(_folder, EyeDataFile));
            _eyeDataWriter.WriteLine("frame,time,left_x,left_y,right_x,right_y");
        }
        GD.Print($"Recording to {_folder}");
    }

    public void RecordFrame(Mat frame, int frameNumber)
    {
        Cv2.ImWrite(Path.Combine(_folder, FramesFolder, $"frame_{frameNumber:D6}.png"), frame);
    }

    public void RecordEyeData(int frameNumber, float time, EyeData eyeData)
    {
        lock (_lock)
        {
            _eyeDataWriter?.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1:F4},{2:F6},{3:F6},{4:F6},{5:F6}",
                frameNumber, time, eyeData.LeftPos.X, eyeData.LeftPos.Y, eyeData.RightPos.X, eyeData.RightPos.Y));
        }
    }

    public void RecordFrustum(Projection left, Projection right, float near, float far)
    {
        var frustum = new
        {
            LeftProjection = Columns(left),
            RightProjection = Columns(right),
            NearClip = near,
            FarClip = far,
            RecordedAt = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")
        };
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, FrustumFile), JsonSerializer.Serialize(frustum, new JsonSerializerOptions { WriteIndented = true }));
        GD.Print("Frustum data recorded");
    }

    private static object Columns(Projection projection)
    {
        return new
        {
            X = new[] { projection.X.X, projection.X.Y, projection.X.Z, projection.X.W },
            Y = new[] { projection.Y.X, projection.Y.Y, projection.Y.Z, projection.Y.W },
            Z = new[] { projection.Z.X, projection.Z.Y, projection.Z.Z, projection.Z.W },
            W = new[] { projection.W.X, projection.W.Y, projection.W.Z, projection.W.W }
        };
    }

    // Closes the eye data table opened by Start
    public void Cleanup()
    {
        lock (_lock)
        {
            _eyeDataWriter?.Dispose();
            _eyeDataWriter = null;
        }
    }

    // Removes the recorded frames and eye data; the frustum stays
    public void ClearFrames()
    {
        Cleanup();
        string frames = Path.Combine(_folder, FramesFolder);
        if (Directory.Exists(frames))
        {
            Directory.Delete(frames, true);
        }
        File.Delete(Path.Combine(_folder, EyeDataFile));
        GD.Print("Recorded frames cleared");
    }
}
