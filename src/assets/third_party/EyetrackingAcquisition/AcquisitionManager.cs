using Godot;
using System;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;

public partial class AcquisitionManager : Node3D
{
    // Configuration properties
    [Export] public int FrameRate { get; set; } = 30;
    [Export] public float Distance { get; set; } = 1.5f;
    
    // Scene references
    [Export] public Camera3D VrCamera { get; set; } // Assign in Inspector
    [Export] public XROrigin3D XrOrigin { get; set; } // Assign in Inspector
    [Export] public Node3D Target { get; set; } // Assign in Inspector
    
    // Reference to the acquisition source
    [Export] public TestAcquisition AcquisitionSource { get; set; }
    
    // Projection data
    public Vector2 TargetInScreenSpace { get; private set; }
    
    // Private fields
    private float _frameInterval;
    private CameraManager _cameraManager;
    private bool _recording = false;
    private bool _paused = false;
    private Thread _acquisitionThread;
    private CancellationTokenSource _cancellationTokenSource;
    
    // Helper classes
    private DataRecorder _dataRecorder;
    private Visualizer _visualizer;
    private EyeDataProcessor _eyeProcessor;
    
    // Frame counter
    private int _frameCount = 0;
    
    // Eye tracking data
    private EyeData _lastEyeData = null;
    
    // Projection matrices
    private Projection _leftProjection;
    private Projection _rightProjection;
    private Transform3D _leftEyeTransform;
    private Transform3D _rightEyeTransform;
    private bool _frustumRecorded = false;
    
    // The views and the target as the main thread last saw them, for the acquisition thread
    private readonly object _viewLock = new object();
    private Vector3 _targetPosition;
    
    public override void _Ready()
    {
        // Calculate frame interval
        _frameInterval = 1.0f / FrameRate;
        
        // Initialize helper classes
        _dataRecorder = new DataRecorder("recorded_data");
        _visualizer = new Visualizer();
        _eyeProcessor = new EyeDataProcessor();
        
        // Initialize camera manager
        _cameraManager = new CameraManager();
        _cameraManager.DesiredWidth = 800;
        _cameraManager.DesiredHeight = 400;
        AddChild(_cameraManager);
        
        // Check if required references are assigned
        if (VrCamera == null)
        {
            GD.PrintErr("VR Camera reference is missing. Please assign it in the Inspector.");
        }
        
        if (XrOrigin == null)
        {
            GD.PrintErr("XR Origin reference is missing. Please assign it in the Inspector.");
        }
        
        if (Target == null)
        {
            GD.PrintErr("Target reference is missing. Please assign it in the Inspector.");
        }

        OpenXRManager.EnableOpenXR(this);
    }
    
    public override void _Process(double delta)
    {
        if (_recording)
        {
            // Get the OpenXR interface
            var xrInterface = XRServer.FindInterface("OpenXR");
            if (xrInterface != null)
            {
                // Get the render target size which gives us the aspect ratio
                Vector2 renderSize = xrInterface.GetRenderTargetSize();
                float aspectRatio = renderSize.X / renderSize.Y;
                
                // The acquisition thread reads these views and the target position in
                // GetEyeTrackingData and UpdateScreenSpace, so all five values are written under
                // one lock and the thread never sees a left view from one frame mixed with a right
                // view from another.
                lock (_viewLock)
                {
                    // Get projections from the OpenXR interface instead of the camera
                    _leftProjection = xrInterface.GetProjectionForView(0, aspectRatio, VrCamera.Near, VrCamera.Far);
                    _rightProjection = xrInterface.GetProjectionForView(1, aspectRatio, VrCamera.Near, VrCamera.Far);
                    
                    // Get the eye transforms
                    _leftEyeTransform = xrInterface.GetTransformForView(0, XrOrigin.GlobalTransform);
                    _rightEyeTransform = xrInterface.GetTransformForView(1, XrOrigin.GlobalTransform);
                    // The thread projects this copy rather than reading the Target node itself.
                    _targetPosition = Target.GlobalTransform.Origin;
                }
                
                // Record frustum data once
                if (!_frustumRecorded)
                {
                    // _frustumRecorded is never reset, so only the first recording session of this
                    // instance writes the frustum.
                    _dataRecorder.RecordFrustum(_leftProjection, _rightProjection, VrCamera.Near, VrCamera.Far);
                    _frustumRecorded = true;
                }
            }
            else
            {
                // Handle error case
                throw new System.Exception("OpenXR interface not found");
            }

            // These run after the lock is released; UpdateScreenSpace reads the views just stored
            // above.
            RepositionRig();
            UpdateScreenSpace();
        }
    }

    private void RepositionRig()
    {
        if (Target == null || VrCamera == null)
        {
            GD.PrintErr("Target or VR Camera is not assigned.");
            return;
        }

        // Get current camera transform
        Transform3D cameraTransform = VrCamera.GlobalTransform;

        // Extract look direction vector
        Vector3 lookDirection = -cameraTransform.Basis.Z;
        // Y is dropped so head pitch does not change the distance along the floor to the target.
        Vector3 horizLookDirection = new Vector3(lookDirection.X, 0, lookDirection.Z).Normalized();

        // Position the rig so the camera sits at Distance from the target
        Vector3 cameraPosition = VrCamera.Position;
        // Worked example: target at (0, 1, 0), horizontal look along -Z and Distance 1.5 give a
        // desired camera spot of (0, 1, 1.5); with a camera offset of (0, 1.6, 0) the rig moves to
        // (0, -0.6, 1.5).
        Vector3 targetPosition = Target.GlobalPosition - horizLookDirection * Distance;
        Vector3 cameraToTarget = targetPosition - cameraPosition;

        // This node's global position is set to the desired spot minus the camera's local
        // Position, not to the desired spot itself.
        GlobalPosition = cameraToTarget;
    }
    
    /// <summary>
    /// Reports failure as false rather than throwing; Start turns false into an exception.
    /// </summary>
    private async Task<bool> SetupCamera()
    {
        try
        {
            bool success = await _cameraManager.InitializeCamera();
            if (!success)
            {
                GD.PrintErr("Failed to initialize camera");
                return false;
            }
            
            GD.Print("Camera setup complete");
            return true;
        }
        catch (Exception e)
        {
            GD.PrintErr($"Error setting up camera: {e.Message}");
            GD.PrintErr(e.StackTrace);
            return false;
        }
    }
    
    /// <summary>
    /// Returns null when references, the OpenXR interface or projection are unavailable;
    /// ProcessFrame then keeps the last sample.
    /// </summary>
    private EyeData GetEyeTrackingData()
    {
        try
        {
            // Make sure required references are assigned
            if (VrCamera == null || XrOrigin == null || Target == null)
            {
                return null;
            }
            
            // Get the OpenXR interface
            XRInterface xrInterface = XRServer.FindInterface("OpenXR");
            if (xrInterface == null)
            {
                GD.PrintErr("OpenXR interface not found");
                return null;
            }
            
            // Get the render target size which gives us the aspect ratio
            Vector2 renderSize = xrInterface.GetRenderTargetSize();
            float aspectRatio = renderSize.X / renderSize.Y;
            
            // Project target using the OpenXR projections
            Vector2 targetScreenLeft;
            Vector2 targetScreenRight;
            lock (_viewLock)
            {
                targetScreenLeft = ProjectPointWithTransform(_targetPosition, _leftEyeTransform, _leftProjection);
                targetScreenRight = ProjectPointWithTransform(_targetPosition, _rightEyeTransform, _rightProjection);
            }
            
            // Create and return the eye data with timestamp
            var data = new EyeData(targetScreenLeft, targetScreenRight);
            // Uses the same seconds-since-start clock as frameProcessedTime, so the two can be
            // compared directly.
            data.Timestamp = Time.GetTicksMsec() / 1000.0f; // Set current timestamp
            return data;
        }
        catch (Exception e)
        {
            GD.PrintErr($"Error getting eye tracking data: {e.Message}");
            return null;
        }
    }
    
    private Vector2 ProjectPointWithTransform(Vector3 worldPoint, Transform3D cameraTransform, Projection projection)
    {
        // Convert world point to camera-relative point
        Transform3D inverseCamera = cameraTransform.Inverse();
        Vector3 localPoint = inverseCamera * worldPoint;
        
        // Convert to homogeneous coordinates (add w=1)
        Vector4 homogeneousPoint = new Vector4(localPoint.X, localPoint.Y, localPoint.Z, 1.0f);
        
        // Apply projection (matrix * vector)
        Vector4 projected = projection * homogeneousPoint;
        
        // Perspective divide to get normalized device coordinates
        Vector3 ndc;
        // A point on the eye plane gives W of zero, so its coordinates are left undivided rather
        // than divided by zero.
        if (projected.W != 0)
        {
            ndc = new Vector3(projected.X, projected.Y, projected.Z) / projected.W;
        }
        else
        {
            ndc = new Vector3(projected.X, projected.Y, projected.Z);
        }
        
        // Convert from NDC (-1 to 1) to normalized screen space (0 to 1)
        float normalizedX = ndc.X * 0.5f + 0.5f;
        float normalizedY = ndc.Y * 0.5f + 0.5f;
        
        return new Vector2(normalizedX, normalizedY);
    }
    
	private bool ProcessFrame(CancellationToken cancellationToken)
	{
        // Record frame timestamp
        float frameTimestamp = Time.GetTicksMsec() / 1000.0f;
		
		try
		{
			if (cancellationToken.IsCancellationRequested)
				return false;
			
			// Get a new frame from camera
			using Mat frame = _cameraManager.GetCameraFrame();
			
			// Returning true keeps the loop running; only cancellation or an exception returns
			// false.
			if (frame == null || frame.Empty())
			{
				GD.PrintErr("Failed to capture frame");
				// An empty frame returns before the counter and the sleep, so the next capture is
				// tried at once.
				return true; // Continue to next frame
			}
			
			// Record when we got the frame
			float frameProcessedTime = Time.GetTicksMsec() / 1000.0f;
			
			// Increment frame counter
			_frameCount++;
            
            // Poll for new eye tracking data but don't block waiting for it
            var eyeData = GetEyeTrackingData();
            if (eyeData != null)
            {
                // If we got fresh data, update the cached data
                _lastEyeData = eyeData;
                GD.Print($"Updated eye data: L({_lastEyeData.LeftPos.X:F2}, {_lastEyeData.LeftPos.Y:F2}), " +
                        $"R({_lastEyeData.RightPos.X:F2}, {_lastEyeData.RightPos.Y:F2})");
            }
			
			// Check if we have valid eye data
            bool haveFreshEyeData = _lastEyeData != null && _eyeProcessor.ValidateEyeData(_lastEyeData, frameProcessedTime);
			
			if (haveFreshEyeData)
			{
				GD.Print($"Synchronized frame {_frameCount} at {frameProcessedTime:F3} " + 
						$"with eye data at {_lastEyeData.Timestamp:F3}");
			
				
				// Record frame and metadata
				_dataRecorder.RecordFrame(frame, _frameCount);
				_dataRecorder.RecordEyeData(_frameCount, frameProcessedTime, _lastEyeData);
				
				// Visualize
				_visualizer.UpdateVisualization(_frameCount, frame, _lastEyeData);
			}
			else
			{
				GD.Print($"No fresh eye data for frame {_frameCount} at {frameProcessedTime:F3}");
			}
			
			// Calculate and wait remaining time to achieve target framerate (optional)
			float processTime = Time.GetTicksMsec() / 1000.0f - frameTimestamp;
			// Worked example: at 30 fps the interval is 0.0333 s; 10 ms of processing leaves a 23
			// ms sleep. When processing overruns the interval, the loop does not sleep.
			int sleepTime = (int)Math.Max(0, (_frameInterval - processTime) * 1000);
			if (sleepTime > 0)
			{
				Thread.Sleep(sleepTime);
			}
			
			return true;
		}
		catch (Exception e)
		{
			GD.PrintErr($"Error in acquisition loop: {e.Message}");
			GD.PrintErr(e.StackTrace);
			
			// Clearing this ends AcquisitionLoop and stops _Process from snapshotting views.
			_recording = false;
			if (AcquisitionSource != null)
			{
				// This runs on the acquisition thread, so the signal is deferred and emitted on
				// the main thread.
				AcquisitionSource.CallDeferred("emit_signal", TestAcquisition.SignalName.RecordingError, e.Message);
			}

			return false;
		}
	}
    
    // Method to update TargetInScreenSpace in your _Process() or after each frame
    private void UpdateScreenSpace()
    {
        lock (_viewLock)
        {
            // Only the right eye feeds TargetInScreenSpace.
            Vector2 targetScreenRight = ProjectPointWithTransform(
                _targetPosition, 
                _rightEyeTransform, 
                _rightProjection
            );
            
            // Update the public property
            TargetInScreenSpace = targetScreenRight;
        }
    }
    
    private void AcquisitionLoop()
    {
        try
        {
            // Run until stopped
            while (_recording && !_cancellationTokenSource.Token.IsCancellationRequested)
            {
                // Screen space keeps updating while paused.
                UpdateScreenSpace();
				if (_paused)
				{
					// Just sleep while paused
					Thread.Sleep(100);
					continue;
				}
				
				// Process this frame
				if (!ProcessFrame(_cancellationTokenSource.Token))
				{
					break;
				}
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"Error in acquisition thread: {e.Message}");
            GD.PrintErr(e.StackTrace);
        }
        finally
        {
            GD.Print("Acquisition thread exiting");
        }
    }
    
    // Call this method to start recording
    public async Task<bool> Start()
    {
        // A second Start while recording returns false without touching the running thread.
        if (_recording)
        {
            GD.Print("Acquisition already running");
            return false;
        }
        
        try
        {
            bool hasAllReferences = VrCamera != null && XrOrigin != null && Target != null;
            if (!hasAllReferences)
            {
                GD.PrintErr("Missing required references. Please assign VrCamera, XrOrigin, and Target in the Inspector.");
                throw new InvalidOperationException("Missing required references.");
            }
            
            bool cameraReady = await SetupCamera();
            if (!cameraReady)
            {
                GD.PrintErr("Failed to initialize camera");
                throw new InvalidOperationException("Unable to initialize eyetracking cameras.");
            }
            
            _dataRecorder.Start();
            _visualizer.InitRerun();
            
            // Reset counters and state
            _frameCount = 0;
            _lastEyeData = null;
            // Set only after the camera, recorder and visualizer are up; from the next _Process
            // call on, views are snapshotted.
            _recording = true;
            
            // Start acquisition thread
            _cancellationTokenSource = new CancellationTokenSource();
            _acquisitionThread = new Thread(AcquisitionLoop);
            _acquisitionThread.Start();
            
            GD.Print("Acquisition started");
            return true;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Failed to start acquisition: {ex.Message}");
            GD.PrintErr(ex.StackTrace);
            
            // Clean up any partial initialization
            await Stop();
            
            throw new InvalidOperationException(ex.Message);
        }
    }
    
    // Call this method to stop recording
    public async Task Stop()
    {
        // Cleanup regardless of current state
        _recording = false;
        
        if (_cancellationTokenSource != null)
        {
            _cancellationTokenSource.Cancel();
        }
        
        if (_acquisitionThread != null && _acquisitionThread.IsAlive)
        {
            // Wait for thread to exit with timeout
            bool threadExited = _acquisitionThread.Join(2000);
            if (!threadExited)
            {
                GD.PrintErr("Acquisition thread did not exit cleanly");
            }
            _acquisitionThread = null;
        }
        
        // Release camera resources
        if (_cameraManager != null)
        {
            _cameraManager.ReleaseCamera();
        }
        
        // Clean up helper classes
        _dataRecorder.Cleanup();
        
        GD.Print("Acquisition stopped");
        
        // Allow some time for the camera to actually finish closing
        await Task.Delay(100);
    }
    
    // Call this method to compress and upload the recorded data
    public async Task<bool> UploadData(string userId = "default", string password = null, UploadProgress progress=null)
    {
        try
        {
            // Stop recording first if it's still active
            if (_recording)
            {
                await Stop();
            }
            
            // Compress and upload data using the helper class
            GD.Print($"Uploading data for user: {userId}");
            
            // Compress and upload data using the helper class
            string zipKey = await Task.Run(() => 
                DataUploader.CompressAndUploadData("recorded_data", userId, password, progress)
            );
            
            // A null or empty key counts as a failed upload.
            bool success = !string.IsNullOrEmpty(zipKey);
            
            if (success)
            {
                GD.Print($"Data uploaded successfully to {zipKey}");
                // Clear the recorded data after successful upload
                _dataRecorder.ClearFrames();
                
                // Enqueue a training job for the uploaded data
                GD.Print($"Enqueuing training job for data at: {zipKey}");
                await TrainingJobManager.EnqueueTrainingJob(zipKey);
            }
            else
            {
                GD.PrintErr("Failed to upload data");
            }
            
            return success;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Error uploading data: {ex.Message}");
            GD.PrintErr(ex.StackTrace);
            
            throw new InvalidOperationException(ex.Message);
        }
    }
    
	public override void _ExitTree()
	{
		// Stop runs synchronously only up to its first await; the join can block the main thread
		// for up to 2 s, and the final delay completes after this method returns.
		Stop();
		base._ExitTree();
	}
	
    public bool Pause() 
    {
        if (!_recording)
        {
            GD.Print("Cannot pause: Acquisition is not running");
            return false;
        }
        
        if (_paused)
        {
            GD.Print("Acquisition is already paused");
            return false;
        }
        
        _paused = true;
        GD.Print("Acquisition paused");
        return true;
    }

    public bool Resume()
    {
        if (!_recording)
        {
            GD.Print("Cannot resume: Acquisition is not running");
            return false;
        }
        
        if (!_paused)
        {
            GD.Print("Acquisition is not paused");
            return false;
        }
        
        _paused = false;
        GD.Print("Acquisition resumed");
        return true;
    }

    public bool IsPaused => _paused;
}
