/*
 * Finds a camera whose DirectShow name contains a fixed search text, opens it with OpenCV at an
 * exact resolution, and hands frames to callers while watching for faults. StartCameraSearch runs
 * FindCameraLoop on a new thread. That loop retries InitializeCamera, and through it SetupCamera,
 * once a second until a camera opens and returns a test frame. GetCameraFrame reads under
 * _captureLock and checks each frame. A black top-left corner sends a HID reset through
 * ResetCamera, while repeated read failures or repeated identical samples release the camera and
 * start a new search. ReleaseCamera, also run from _ExitTree, disposes the capture and stops the
 * search loop.
 */
using Godot;
using OpenCvSharp;
using System;
using System.Linq;
using System.Threading;
using HidSharp;
using System.Threading.Tasks;
using System.Security.Cryptography;
using DirectShowLib;

public partial class CameraManager : Node
{
    /// <summary>
    /// The device must report DesiredWidth and DesiredHeight back exactly after they are set, or
    /// SetupCamera rejects the camera.
    /// </summary>
    [Export]
    public int DesiredWidth { get; set; } = 800;

    [Export]
    public int DesiredHeight { get; set; } = 400;

    [Export]
    public int MaxCameraIndex { get; set; } = 5;

    [Export]
    public int FrameInterval { get; set; } = 0;

    [Export]
    public bool UseGrayscale { get; set; } = true;

    /// <summary>
    /// Passed to the capture as its BufferSize property, and the value then reported by the capture
    /// is logged after the test frame.
    /// </summary>
    [Export]
    public int CameraBufferSize { get; set; } = 1;

    /// <summary>
    /// Counts consecutive failed reads. With the default of 3, the first two failures in a row
    /// return null and the third releases the camera and restarts the search.
    /// </summary>
    [Export]
    public int MaxFailureAttempts { get; set; } = 3;

    /// <summary>
    /// Counts consecutive matching hash samples. With the default of 5, the first sample only
    /// records a hash, and five further matches (samples 2 to 6, i.e. 600 successful frames)
    /// trigger a release and new search.
    /// </summary>
    [Export]
    public int MaxDuplicateFrameDectections { get; set; } = 5;

    /// <summary>
    /// Set by InitializeCamera and cleared only by ReleaseCamera; GetCameraFrame returns null while
    /// it is false.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Serves both as the guard against a second search thread and as the search loop's condition;
    /// ReleaseCamera clears it to end the loop.
    /// </summary>
    private bool _searching = false;
    private VideoCapture _videoCapture = null;
    private Thread _searchThread = null;
    private bool _cameraProcessTaken = false;
    public bool CameraProcessTaken => _cameraProcessTaken;
    /// <summary>
    /// Reset to zero on every successful read, so only consecutive failures reach the limit.
    /// </summary>
    private int captureFailureCount = 0;
    private int foundDuplicateCount = 0;
    /// <summary>
    /// Counts successful frames and is reset at 100, so the modulus check fires exactly once per
    /// 100 frames.
    /// </summary>
    private int duplicateDetectionTick = 0;
    
    // Hash of a sampled frame, compared with the previous sample
    // to detect a device returning the same frame repeatedly.
    private string lastFrameHash = "";

    // Held while a frame is read and while the capture is released, which other threads do.
    private readonly object _captureLock = new object();

    // VID and PID of eye tracker.
    const int BSPR_VENDOR_ID = 13757; // 0x359D
    const int BSPR_PRODUCT_ID = 257; // 0x0101

    public override void _Ready()
    {
        GD.Print("CameraManager: Ready");
    }

private bool SetupCamera()
{
    GD.Print("Searching for Bigeye camera...");

    // Get all video devices
    var devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
    // -1 means no device name matched.
    int bigeyeIndex = -1;

    // Find Bigeye camera
    for (int i = 0; i < devices.Length; i++)
    {
        // The loop does not stop at a match, so if several device names contain the search text,
        // the highest index wins.
        var device = devices[i];
        GD.Print($"Found camera {i}: {device.Name}");
        
        // Enhanced case-insensitive comparison
        if (device.Name.Contains("Bigeye", StringComparison.OrdinalIgnoreCase))
        {
            GD.Print($"Found Bigeye camera at index {i}");
            bigeyeIndex = i;
        }
    }

    GD.Print($"Total cameras found: {devices.Length}");

    // Exit if Bigeye camera not found
    if (bigeyeIndex < 0)
    {
        return false;
    }

    GD.Print($"Will select Bigeye camera at index {bigeyeIndex}");
    // The DirectShow enumeration position is passed straight in as the OpenCV capture index with
    // the DSHOW backend, so both must list devices in the same order.
    _videoCapture = new VideoCapture(bigeyeIndex, VideoCaptureAPIs.DSHOW);
    
    // Verify camera opened correctly
    if (_videoCapture.IsOpened())
    {
        GD.Print($"Camera at index {bigeyeIndex} opened successfully");
        _cameraProcessTaken = false;
    }
    else
    {
        GD.Print($"Camera at index {bigeyeIndex} failed to open");
        _cameraProcessTaken = true; // camera is already in use.
        _videoCapture.Dispose();
        _videoCapture = null;
        return false;
    }
    
    // Set camera properties from exported variables
    _videoCapture.Set(VideoCaptureProperties.FrameWidth, DesiredWidth);
    _videoCapture.Set(VideoCaptureProperties.FrameHeight, DesiredHeight);
    _videoCapture.Set(VideoCaptureProperties.BufferSize, CameraBufferSize);

    // Check and log actual resolution
    int width = (int)_videoCapture.Get(VideoCaptureProperties.FrameWidth);
    int height = (int)_videoCapture.Get(VideoCaptureProperties.FrameHeight);
    // For example, asking for 800x400 from a device that stays at 640x480 fails here, and the
    // capture is disposed and left null.
    if (width != DesiredWidth || height != DesiredHeight)
    {
        GD.PrintErr($"Failed to set desired resolution: {DesiredWidth}x{DesiredHeight}");
        _videoCapture.Dispose();
        _videoCapture = null;
        return false;
    }

    // Verify frame reading works
    using (var testFrame = new Mat())
    {
        // This test read confirms frames actually arrive before initialization is reported. On
        // failure _videoCapture is left null, so the next search attempt is not blocked.
        if (_videoCapture.Read(testFrame) && !testFrame.Empty())
        {
            GD.Print($"Set resolution to: {width}x{height}");
            GD.Print($"Camera buffer size: {_videoCapture.Get(VideoCaptureProperties.BufferSize)}");
        }
        else
        {
            GD.Print($"Could not read frames from camera at index {bigeyeIndex}");
            _videoCapture.Dispose();
            _videoCapture = null;
            return false;
        }
    }

    return true;
}

    public async Task<bool> InitializeCamera()
    {
        if (_isInitialized)
        {
            GD.Print("Camera already initialized");
            return true;
        }

        GD.Print("Initializing camera...");

        if (SetupCamera())
        {
            // The flag is set before the delay, so GetCameraFrame can already read frames during
            // the 500 ms pause.
            _isInitialized = true;
            await Task.Delay(500);
            GD.Print("Camera initialized successfully");
            return true;
        }

        GD.PrintErr("Failed to initialize camera");
        return false;
    }

    public void StartCameraSearch()
    {
        if (_searching)
        {
            GD.PrintErr("Not starting another search since one is already running.");
            return;
        }

        _searching = true;
        _searchThread = new Thread(FindCameraLoop);
        _searchThread.Start();
    }

    private async void FindCameraLoop()
    {
        // Callers must release any previous capture first, as GetCameraFrame does through
        // ReleaseCamera before it calls StartCameraSearch.
        if (_videoCapture is not null)
        {
            GD.PrintErr("Not starting a search for eyetracking cameras as a previous instance has not been properly released.");
            _searching = false;
            return;
        }

        // Repeats until InitializeCamera succeeds or ReleaseCamera clears _searching; exceptions
        // are logged and the attempt is retried after the one-second sleep.
        while (_searching)
        {
            try
            {
                GD.Print("Attempting to find eyetracking cameras");
                var success = await InitializeCamera();
                if (success)
                {
                    _searching = false;
                    break;
                }
                else
                {
                    GD.PrintErr("Failed to find eyetracking cameras. Trying again...");
                }
            }
            catch (Exception e)
            {
                GD.PrintErr("Failed to find eyetracking cameras: " + e.Message);
            }

            Thread.Sleep(1000);
        }
    }

    private string GetFrameHash(Mat frame)
    {
        // Hashes the JPEG-encoded bytes, so identical frames give identical hashes. It runs only
        // on every hundredth frame, which limits encoding and hashing to one read in 100.
        byte[] imageData = frame.ImEncode(".jpg");
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] hashBytes = sha256.ComputeHash(imageData);
            return Convert.ToBase64String(hashBytes);
        }
    }

    public Mat GetCameraFrame()
    {
        // Returns null when not ready or after a single failed read; a non-null Mat belongs to the
        // caller, who must dispose it.
        if (!_isInitialized || _videoCapture is null || !_videoCapture.IsOpened())
        {
            return null;
        }

        try
        {
            var frame = new Mat();
            bool grabbed;
            // The null check is repeated inside the lock because ReleaseCamera, holding the same
            // lock, may clear the capture from another thread after the check above.
            lock (_captureLock) grabbed = _videoCapture is not null && _videoCapture.Grab() && _videoCapture.Retrieve(frame);
            if (grabbed && !frame.Empty())
            {
                captureFailureCount = 0;

                // Convert to grayscale if enabled
                if (UseGrayscale && frame.Channels() > 1)
                {
                    // Converts in place; afterwards the frame has one channel, so the corner test
                    // below reads only Val0.
                    Cv2.CvtColor(frame, frame, ColorConversionCodes.BGR2GRAY);
                }

                // Check the top-left corner's pixel values are not all zero
                if (frame.Width >= 10 && frame.Height >= 10)
                {
                    // Frames under 10x10 skip this test. The sum covers every pixel of the corner
                    // per channel, so only an exact zero counts as black; one pixel of value 1
                    // makes the corner non-black.
                    using var corner = frame[new Rect(0, 0, 10, 10)]; // Sample 10x10 corner
                    Scalar cornerSum = Cv2.Sum(corner);

                    // If any channel has a non-zero value, this isn't a solid black corner
                    bool isEntirelyBlack = (cornerSum.Val0 == 0);
                    if (frame.Channels() > 1)
                    {
                        isEntirelyBlack &= (cornerSum.Val1 == 0 && cornerSum.Val2 == 0);
                        if (frame.Channels() > 3) isEntirelyBlack &= (cornerSum.Val3 == 0); // Alpha channel
                    }

                    if (isEntirelyBlack)
                    {
                        GD.Print("Corner 10x10 pixels sum to 0, resetting camera");
                        // ResetCamera sends a HID command but leaves the capture open and
                        // _isInitialized set, so the next call reads again from the same capture.
                        // The exception below is logged by the catch and rethrown.
                        ResetCamera();
                        frame.Dispose();
                        throw new FormatException("Captured frames have invalid format.");
                    }
                }

                // Check frame hash every 100 calls.
                duplicateDetectionTick += 1;
                if (duplicateDetectionTick % 100 == 0)
                {
                    duplicateDetectionTick = 0;
                    string frameHash = GetFrameHash(frame);
                    // lastFrameHash starts empty, so the first sample never counts as a match.
                    if (frameHash == lastFrameHash)
                    {
                        foundDuplicateCount += 1;
                        if (foundDuplicateCount >= MaxDuplicateFrameDectections)
                        {
                            foundDuplicateCount = 0;

                            // The release must come before StartCameraSearch, because
                            // FindCameraLoop refuses to run while _videoCapture is non-null.
                            ReleaseCamera();
                            StartCameraSearch();
                            frame.Dispose();
                            throw new FormatException("Too many duplicate frames! Reinitializing cameras...");
                        }
                    }
                    else
                    {
                        foundDuplicateCount = 0;
                    }
                    lastFrameHash = frameHash;
                }

                return frame;
            }
            else
            {
                GD.PrintErr("Failed to read frame from camera");

                captureFailureCount += 1;
                frame.Dispose();
                if (captureFailureCount >= MaxFailureAttempts)
                {
                    captureFailureCount = 0;
                    
                    ReleaseCamera();
                    StartCameraSearch();
                    throw new FormatException("Could not read frames: camera disconnected.");
                }
                return null;
            }
        }
        catch (Exception e)
        {
            // Every exception, including the FormatExceptions thrown above, is logged here and
            // then passed on to the caller.
            GD.PrintErr("Error getting camera frame: " + e.Message);
            throw;
        }
    }

    public void ReleaseCamera()
    {
        // Waits for any read in progress in GetCameraFrame to finish before the capture is
        // disposed.
        lock (_captureLock)
        {
            if (_videoCapture is not null)
            {
                if (_videoCapture.IsOpened())
                {
                    _videoCapture.Release();
                }
                _videoCapture.Dispose();
                _videoCapture = null;
            }
        }

        // Stop search thread if it's running
        if (_searching)
        {
            _searching = false;
            // Waits at most one second. The loop sleeps one second between attempts, so the thread
            // may still be running when this returns.
            _searchThread?.Join(1000);
            _searchThread = null;
        }

        _isInitialized = false;
        GD.Print("Camera released");
    }

    public override void _ExitTree()
    {
        ReleaseCamera();
        base._ExitTree();
    }

    /// <summary>
    /// Sends the BSPR_CMD_CAMERA_RESET command to the BSPR-V1 device
    /// </summary>
    /// <returns>True if command was sent successfully, false otherwise</returns>
    public bool ResetCamera()
    {
        try
        {
            GD.Print($"Attempting to reset camera via HID command to device VID:{BSPR_VENDOR_ID:X4} PID:{BSPR_PRODUCT_ID:X4}");
            var deviceList = DeviceList.Local;
            // Only the first device matching both IDs is used.
            var device = deviceList.GetHidDevices(BSPR_VENDOR_ID, BSPR_PRODUCT_ID).FirstOrDefault();

            if (device == null)
            {
                GD.PrintErr($"HID device with VID:{BSPR_VENDOR_ID:X4} PID:{BSPR_PRODUCT_ID:X4} not found");
                return false;
            }

            // Create the buffer for the Feature Report
            var buffer = new byte[device.GetMaxFeatureReportLength()];
            
            buffer[0] = 0x0;        // Report ID: must be 0
            buffer[1] = 0x65;       // BSPR_CMD_CAMERA_RESET byte0: ASCII 'e'
            buffer[2] = 0x52;       // BSPR_CMD_CAMERA_RESET, byte 1: ASCII 'R'
            
            // The rest of the bytes are already 0x00 from initialization
            
            GD.Print($"Found HID device: {device.GetFriendlyName()}");
            
            // The stream is disposed on every path, including both returns.
            using (var stream = device.Open())
            {
                if (stream.CanWrite)
                {
                    stream.SetFeature(buffer);
                    GD.Print("Camera reset command sent successfully");
                    return true;
                }
                else
                {
                    GD.PrintErr("Cannot write to HID device");
                    return false;
                }
            }
        }
        catch (Exception e)
        {
            // Any exception from enumeration, opening or SetFeature is reported as false instead
            // of being thrown.
            GD.PrintErr("Error sending camera reset command: " + e.Message);
            return false;
        }
    }
}
