/*
 * Builds a camera and a neural-network child node at startup, then runs a background thread that
 * pulls camera frames, splits each one into left and right halves, runs inference on each half and
 * sends the gaze values with copies of the eye images to observers. The two eye buffers belong to
 * that thread until _ExitTree cancels it, waits for it and disposes them. Results are keyed by
 * integer: left-eye predictions keep their keys and right-eye keys are shifted by 2. ProcessFrame,
 * ProcessTestImage and RunBenchmarkTest give a synchronous path for single images.
 */
using Godot;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;

public partial class GazeEstimation : EyeTrackingProducer
{
    private NeuralNetwork _neuralNetwork;
    private Thread _processingThread;
    private CancellationTokenSource _cts;
    /// <summary>
    /// Reused buffers for the two eye halves, overwritten by CopyTo on every frame instead of being
    /// allocated each time.
    /// </summary>
    private Mat _leftEyeImage, _rightEyeImage;
    
    /// <summary>
    /// Cast straight to ThreadPriority when the thread starts, so the value must be a member of
    /// that enum, and later changes have no effect.
    /// </summary>
    [Export]
    public int ProcessingThreadPriority { get; set; } = (int)ThreadPriority.AboveNormal;
    
    /// <summary>
    /// Milliseconds to sleep when no frame is available; zero or less makes the loop retry without
    /// pausing.
    /// </summary>
    [Export]
    public int SleepOnEmptyFrame { get; set; } = 1;
    
    /// <summary>
    /// Milliseconds the loop pauses after an exception before it tries the next frame.
    /// </summary>
    [Export]
    public int SleepOnError { get; set; } = 33;
    
    [Export]
    public int BenchmarkIterations { get; set; } = 100;
    
    [Export]
    public bool RunBenchmark { get; set; } = true;

    public CameraManager cameraManager { get; private set; }

    public override void _Ready()
    {
        // Create CameraManager programmatically to avoid node setup errors
        cameraManager = new CameraManager();
        
        // Set properties on the CameraManager
        cameraManager.DesiredWidth = 800;
        // Each frame is halved by width, so 800x400 yields two 400x400 eye images.
        cameraManager.DesiredHeight = 400;
        cameraManager.FrameInterval = 0;
        cameraManager.CameraBufferSize = 1;
        
        // Add it as a child node
        AddChild(cameraManager);
        GD.Print("Created new CameraManager node");
        
        // Create NeuralNetwork programmatically
        _neuralNetwork = new NeuralNetwork();
        // The thread is started only after both children and the buffers exist, because the loop
        // uses all of them from its first iteration.
        AddChild(_neuralNetwork);
        GD.Print("Created new NeuralNetwork node");

        // Initialize images
        _leftEyeImage = new Mat();
        _rightEyeImage = new Mat();

        // Start processing thread
        StartProcessingThread();
        
        GD.Print("GazeEstimation initialized successfully");
    }

    private void StartProcessingThread()
    {
        _cts = new CancellationTokenSource();
        _processingThread = new Thread(ProcessingLoop);
        // The priority is read once here.
        _processingThread.Priority = (ThreadPriority)ProcessingThreadPriority;
        _processingThread.Start();
    }

    private void ProcessingLoop()
    {
        // Create a single reusable output dictionary outside the loop
        var results = new Dictionary<int, float>();
        
        while (!_cts.IsCancellationRequested)
        {
            Mat frame = null;
            
            try
            {
                // Get camera frame
                frame = cameraManager.GetCameraFrame();
                
                // Taking the continue path still runs the finally block, so a non-null empty frame
                // is disposed too.
                if (frame == null || frame.Empty())
                {
                    if (SleepOnEmptyFrame > 0) Thread.Sleep(SleepOnEmptyFrame);
                    continue;
                }
                
                // Split the frame into left and right eye images
                var leftROI = new Rect(0, 0, frame.Width / 2, frame.Height);
                // Integer division drops an odd last column: a width of 801 gives two 400-wide
                // halves starting at 0 and 400.
                var rightROI = new Rect(frame.Width / 2, 0, frame.Width / 2, frame.Height);
                
                // The region shares memory with frame, so it is copied into the buffers before
                // frame is disposed in finally.
                using (var left = frame[leftROI]) left.CopyTo(_leftEyeImage);
                using (var right = frame[rightROI]) right.CopyTo(_rightEyeImage);
                
                // Process frame
                ProcessFrame(_leftEyeImage, _rightEyeImage, results);
                
                // Results are empty only when left-eye inference returns null; if only the right
                // eye fails, the left values are still sent and the right ones fall back to 0.5.
                if (results.Count > 0)
                {
                    // Create EyeTrackingData struct
                    var trackingData = new EyeTrackingData
                    {
                        LeftEyeX = results.ContainsKey(0) ? results[0] : 0.5f,
                        LeftEyeY = results.ContainsKey(1) ? results[1] : 0.5f,
                        RightEyeX = results.ContainsKey(2) ? results[2] : 0.5f,
                        RightEyeY = results.ContainsKey(3) ? results[3] : 0.5f,
                        LeftEyeImage = _leftEyeImage.Clone(),
                        RightEyeImage = _rightEyeImage.Clone(),
                        Timestamp = (long)Time.GetTicksMsec()
                    };
                    
                    // Notify observers
                    NotifyObservers(trackingData);
                    // The clones are disposed once NotifyObservers returns, so an observer must
                    // copy any image it keeps past that call.
                    trackingData.LeftEyeImage.Dispose();
                    trackingData.RightEyeImage.Dispose();
                }
            }
            catch (Exception e)
            {
                // An exception affects only the current iteration; it is logged and the loop goes
                // on after SleepOnError.
                GD.PrintErr("Error in processing loop: " + e.Message);
                Thread.Sleep(SleepOnError);
            }
            finally
            {
                // Ensure frame is always properly disposed
                if (frame != null && !frame.IsDisposed)
                {
                    frame.Dispose();
                }
            }
        }
    }

    public void LoadModel(string modelPath)
    {
        GD.Print("Model selected in GazeEstimation: " + modelPath);
        // The path is set before LoadModel, which runs with it.
        _neuralNetwork.EncryptedModelPath = modelPath;
        _neuralNetwork.LoadModel();
        GD.Print("Neural network model loaded successfully");
    }
    
    // Public API for processing frames
    public Dictionary<int, float> ProcessFrame(Mat left_eye_frame, Mat right_eye_frame)
    {
        // Create output dictionary
        var results = new Dictionary<int, float>();
        
        // Use the internal method
        ProcessFrame(left_eye_frame, right_eye_frame, results);
        
        // A new dictionary is made for each call, so callers can keep it, unlike the one the loop
        // reuses.
        return results;
    }
    
    // Internal processing with pre-allocated output parameter to avoid allocation
    private void ProcessFrame(Mat left_eye_frame, Mat right_eye_frame, Dictionary<int, float> results)
    {
        // Clear results dictionary instead of creating a new one (reuse allocation)
        results.Clear();
        
        // Process left eye
        float[] leftKeypoints = _neuralNetwork.ProcessFrame(left_eye_frame, true);
        // The early return leaves results empty and skips the right eye entirely.
        if (leftKeypoints == null)
            return;
        
        // Extract top predictions for left eye
        var leftTopPredictions = _neuralNetwork.GetTopPredictions(leftKeypoints, 5);
        foreach (var kvp in leftTopPredictions)
        {
            results[kvp.Key] = kvp.Value;
        }
        
        // Process right eye
        float[] rightKeypoints = _neuralNetwork.ProcessFrame(right_eye_frame, false);
        if (rightKeypoints == null)
            return;
        
        // Extract top predictions for right eye
        var rightTopPredictions = _neuralNetwork.GetTopPredictions(rightKeypoints, 5);
        foreach (var kvp in rightTopPredictions)
        {
            // Keys 0 and 1 from the right eye become 2 and 3, which the loop reads as RightEyeX
            // and RightEyeY.
            results[kvp.Key + 2] = kvp.Value; // +2 for right eye
        }
    }

    // Performance testing method
    public void RunBenchmarkTest(Mat frame)
    {
        GD.Print($"Running benchmark with {BenchmarkIterations} iterations...");
        
        // Clone the frame to avoid any in-place processing issues
        using var benchmarkFrame = frame.Clone();
        
        // The warmup call runs before the stopwatch starts, so its time is not counted.
        _neuralNetwork.ProcessFrame(benchmarkFrame, false); // Warmup run
        
        var stopwatch = new Stopwatch();
        stopwatch.Start();
        
        for (int i = 0; i < BenchmarkIterations; i++)
        {
            _neuralNetwork.ProcessFrame(benchmarkFrame, false);
        }
        
        stopwatch.Stop();
        
        // Calculate FPS - total time for all iterations
        double totalSeconds = stopwatch.ElapsedMilliseconds / 1000.0;
        double averageMsPerFrame = (double)stopwatch.ElapsedMilliseconds / BenchmarkIterations;
        double fps = BenchmarkIterations / totalSeconds;
        
        GD.Print($"=== Performance Benchmark Results ===");
        GD.Print($"Total time: {totalSeconds:F2} seconds");
        GD.Print($"Average inference time: {averageMsPerFrame:F2} ms per frame");
        GD.Print($"Throughput: {fps:F2} FPS (frames per second)");
        GD.Print($"=====================================");
    }
    
    // Method to process a test image
    public void ProcessTestImage(string imagePath)
    {
        GD.Print("Loading test image from: " + imagePath);
        using var image = Cv2.ImRead(imagePath, ImreadModes.Color);
        
        // Process the test image, using it for both eyes
        var results = ProcessFrame(image, image);
        
        // Print results
        GD.Print("Top predictions:");
        // Keys appear with right-eye entries shifted by 2, as in the processing loop.
        foreach (var kvp in results)
        {
            GD.Print($"  Class {kvp.Key}: {kvp.Value:F4}");
        }
        
        // The benchmark reuses the loaded image, timing only right-eye inference on the full
        // image.
        if (RunBenchmark)
        {
            RunBenchmarkTest(image);
        }
    }

    public override void _ExitTree()
    {
        // The loop checks the token only at the top of each pass, so the current frame finishes
        // first; Join waits at most one second before the buffers are disposed.
        _cts?.Cancel();
        _processingThread?.Join(1000);
        _leftEyeImage?.Dispose();
        _rightEyeImage?.Dispose();
        base._ExitTree();
    }
}
