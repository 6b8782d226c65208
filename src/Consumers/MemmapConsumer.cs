using Godot;
using System;
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;

public partial class MemmapConsumer : EyeTrackingConsumer
{
    private MemoryMappedFile _sharedMem;
    private MemoryMappedViewAccessor _accessor;
    private bool _running;
    private bool _debug;
    private const string SharedMemoryName = "EyeTrackingMemmapData";
    
    // Calibration/frustum data
    protected FrustumLoader _frustumLoader;
    
    // Filters for smoothing eye position
    private OneEuroFilter _leftEyeXFilter;
    private OneEuroFilter _leftEyeYFilter;
    private OneEuroFilter _rightEyeXFilter;
    private OneEuroFilter _rightEyeYFilter;

    [Export]
    public float MinCutoff { get; set; } = 1.0f;

    [Export]
    public float Beta { get; set; } = 0.007f;

    [Export]
    public float DCutoff { get; set; } = 1.0f;

    public MemmapConsumer(string name = "Memmap Consumer") : base(name)
    {
        _debug = false;
        _leftEyeXFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _leftEyeYFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _rightEyeXFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _rightEyeYFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        
        // Initialize calibration data using recorded_data/frustum_data.json
        _frustumLoader = new FrustumLoader("recorded_data/frustum_data.json");
        
        // Load frustum data - this is required
        if (!_frustumLoader.LoadFrustumData())
        {
            // Missing frustum data aborts construction, so no shared memory is created.
            GD.PrintErr("Failed to load frustum data. Eye tracking will not function without frustum data.");
            throw new InvalidOperationException("Frustum data is required for MemmapConsumer to function properly.");
        }
        
        InitializeMemmap();
    }

    private void InitializeMemmap()
    {
        // CreateOrOpen joins a mapping another process already created under this name. Its size
        // is exactly one SharedGazeData.
        try
        {
            // Create shared memory (or open if it already exists)
            _sharedMem = MemoryMappedFile.CreateOrOpen(
                SharedMemoryName,
                Marshal.SizeOf<SharedGazeData>(),
                MemoryMappedFileAccess.ReadWrite
            );

            // Create an accessor for writing
            _accessor = _sharedMem.CreateViewAccessor(0, Marshal.SizeOf<SharedGazeData>());

            // Initialize with invalid data
            var invalidData = new SharedGazeData { IsValid = 0 };
            // Readers of the mapping see IsValid 0 until the first frame is written, so leftover
            // or zeroed contents are not taken as gaze.
            _accessor.Write(0, ref invalidData);
            

            GD.Print($"{Name}: Successfully created shared memory");
            _running = true;
        }
        catch (Exception e)
        {
            // A failure here leaves _running false, so ProcessData writes nothing. Unlike missing
            // frustum data, it does not throw.
            GD.PrintErr($"{Name}: Failed to create shared memory: {e.Message}");
            GD.PrintErr(e.StackTrace);
            _running = false;
        }
    }

    public override void OnEyeDataUpdate(EyeTrackingData data)
    {
        if (Enabled) {
            ProcessData(data);
        }
    }


    protected override void ProcessData(EyeTrackingData data)
    {
        // Returns quietly while disabled or after creation failed. Otherwise each frame is
        // filtered, converted to directions and written whole at offset 0.
        if (!_running || _accessor == null) return;

        // Check if frustum data is loaded
        if (!_frustumLoader.IsLoaded)
        {
            GD.PrintErr($"{Name}: Frustum data is not loaded. Cannot compute gaze without frustum data.");
            return;
        }

        try
        {
            // Filter with the parameters as they are set now
            foreach (var filter in new[] { _leftEyeXFilter, _leftEyeYFilter, _rightEyeXFilter, _rightEyeYFilter })
                (filter.MinCutoff, filter.Beta, filter.DCutoff) = (MinCutoff, Beta, DCutoff);

            // Apply filters to get timestamp and filtered eye positions
            float timestamp = Time.GetTicksMsec() / 1000f;
            var leftX = _leftEyeXFilter.Filter(data.LeftEyeX, timestamp);
            var leftY = _leftEyeYFilter.Filter(data.LeftEyeY, timestamp);
            var rightX = data.RightEyeX;
            var rightY = data.RightEyeY;

            // An exact (0, 0) right reading is taken as no right-eye data. The filtered left
            // position stands in for it, so both directions and their average follow the left eye,
            // and the right filters are not fed that frame.
            bool rightEmpty = rightX == 0f && rightY == 0f;

            if (rightEmpty)
            {
                rightX = leftX;
                rightY = leftY;
            }
            else
            {
                rightX = _rightEyeXFilter.Filter(rightX, timestamp);
                rightY = _rightEyeYFilter.Filter(rightY, timestamp);
            }
            
            // Convert screen position to view angles
            var leftEyeAngles = _frustumLoader.ScreenPositionToViewAngles(new Vector2(leftX, leftY), true);
            var rightEyeAngles = _frustumLoader.ScreenPositionToViewAngles(new Vector2(rightX, rightY), false);
            
            // ScreenPositionToViewAngles returns yaw in X and pitch in Y.
            float leftPitch = leftEyeAngles.Y;
            float leftYaw = leftEyeAngles.X;
            float rightPitch = rightEyeAngles.Y;
            float rightYaw = rightEyeAngles.X;
            
            if (_debug)
            {
                GD.Print($"Left eye - Pitch: {leftPitch}, Yaw: {leftYaw}");
                GD.Print($"Right eye - Pitch: {rightPitch}, Yaw: {rightYaw}");
            }
            
            // Convert view angles to 3D direction vectors
            Vector3 leftDirection = AnglesToVector(leftPitch, leftYaw);
            // The two directions are averaged and renormalised below, because the mean of two unit
            // vectors is shorter unless they match. The written Timestamp is wall-clock Unix
            // milliseconds, unlike the engine-tick seconds fed to the filters.
            Vector3 rightDirection = AnglesToVector(rightPitch, rightYaw);
            
            // Calculate combined gaze direction (average of both eyes)
            Vector3 combinedDirection = new Vector3(
                (leftDirection.X + rightDirection.X) / 2,
                (leftDirection.Y + rightDirection.Y) / 2,
                (leftDirection.Z + rightDirection.Z) / 2
            ).Normalized();

            // Create the shared gaze data
            var sharedData = new SharedGazeData
            {
                LeftEyeX = leftDirection.X,
                LeftEyeY = leftDirection.Y,
                LeftEyeZ = leftDirection.Z,
                RightEyeX = rightDirection.X,
                RightEyeY = rightDirection.Y,
                RightEyeZ = rightDirection.Z,
                CombinedX = combinedDirection.X,
                CombinedY = combinedDirection.Y,
                CombinedZ = combinedDirection.Z,
                Confidence = data.Confidence,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                IsValid = 1
            };

            // Write to shared memory
            _accessor.Write(0, ref sharedData);
        }
        catch (Exception e)
        {
            GD.PrintErr($"{Name}: Error updating shared memory: {e.Message}");
            GD.PrintErr(e.StackTrace);
        }
    }
    
    internal static Vector3 AnglesToVector(float pitch, float yaw)
    {
        // Convert angles from degrees to radians
        float pitchRad = (float)(pitch * Math.PI / 180.0);
        float yawRad = (float)(yaw * Math.PI / 180.0);
        
        // Convert to direction vector using spherical coordinates
        // x = sin(yaw) * cos(pitch)
        // y = sin(pitch)
        // z = cos(yaw) * cos(pitch)
        float x = (float)(Math.Sin(yawRad) * Math.Cos(pitchRad));
        float y = (float)Math.Sin(pitchRad);
        float z = (float)(Math.Cos(yawRad) * Math.Cos(pitchRad));
        
        // Z is negated so straight ahead (pitch 0, yaw 0) gives (0, 0, -1), Godot's forward
        // direction. Yaw 90 gives about (1, 0, 0), and the result has unit length.
        return new Vector3(x, y, -z);
    }

    // Enable the consumer, creating the shared memory again after a Disable
    public override void Enable()
    {
        base.Enable();
        // Disable sets _sharedMem to null after disposing it, so this recreates and re-invalidates
        // the mapping only after a successful Disable or a failed creation.
        if (_sharedMem == null)
        {
            InitializeMemmap();
        }
    }

    // Disable the consumer
    public override void Disable()
    {
        base.Disable();
        if (_accessor != null)
        {
            try {
                // Marks the data invalid before releasing the view, so readers stop using the last
                // gaze instead of treating it as current.
                var invalidData = new SharedGazeData { IsValid = 0 };
                _accessor.Write(0, ref invalidData);
                _accessor.Dispose();
                _accessor = null;
                GD.Print($"{Name}: View accessor closed");
            }
            catch (Exception e)
            {
                GD.PrintErr($"{Name}: Error closing view accessor: {e.Message}");
                GD.PrintErr(e.StackTrace);
            }
        }

        if (_sharedMem != null)
        {
            try {
                _sharedMem.Dispose();
                _sharedMem = null;
                GD.Print($"{Name}: Shared memory closed");
            }
            catch (Exception e)
            {
                GD.PrintErr($"{Name}: Error closing shared memory: {e.Message}");
                GD.PrintErr(e.StackTrace);
            }
        }
        _running = false;
    }
}
