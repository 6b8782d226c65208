/*
 * UploadProgress turns progress values into a deferred UploadProgression signal on its owning
 * TestAcquisition. TestAcquisition checks its exported scene references in _Ready and creates an
 * AcquisitionManager child to do the actual work. The public Wrap_ methods start async tasks and
 * discard them, and the _isRecording flag gates each action. Stopping a recording emits
 * RecordingResult and then uploads at once. UploadStatus reports "Uploading" first, then success,
 * failure or an exception message.
 */
using Godot;
using System;
using System.Threading.Tasks;
using BSEnroll;

public class UploadProgress
{
    /// <summary>
    /// Must be set before Current is assigned, because the setter dereferences it to emit the
    /// signal.
    /// </summary>
    public TestAcquisition acquisition;

    private float current;
    public float Current
    {
        get
        {
            return current;
        }
        set
        {
            current = value;
            // CallDeferred queues the emit for idle time on the main thread instead of emitting
            // from whatever context sets the value.
            acquisition.CallDeferred("emit_signal", TestAcquisition.SignalName.UploadProgression, value);
        }
    }
}


[GlobalClass]
public partial class TestAcquisition : Node3D
{
    [Signal]
    public delegate void RecordingErrorEventHandler(string error);

    [Signal]
    public delegate void RecordingResultEventHandler(string error);

    [Signal]
    public delegate void UploadProgressionEventHandler(double progress);

    [Signal]
    public delegate void UploadStatusEventHandler(string error);

    // Export properties for editor configuration
    [Export]
    public Camera3D VrCamera { get; set; }

    [Export]
    public XROrigin3D XrOrigin { get; set; }

    [Export]
    public Node3D Target { get; set; }

    [Export]
        public Vector2 TargetInScreenSpace
        {
            get
            {
                // Reads through to the manager, so it throws if read before _Ready has created it
                // or after _Ready returned early.
                return _acquisitionManager.TargetInScreenSpace;

            }
            // Empty setter: any assigned value, including one from the inspector, is discarded.
            private set
            {
            }
        }

    private UploadProgress _uploadProgress;

    // Core components
    private AcquisitionManager _acquisitionManager;

    public override void _Ready()
    {
        if (VrCamera == null || XrOrigin == null || Target == null)
        {
            GD.PrintErr("Missing required references. Please assign VrCamera, XrOrigin, and Target in the Inspector.");
            EmitSignal(SignalName.RecordingError, "Required scene resources not found.");
            // Returning here leaves both _uploadProgress and _acquisitionManager null.
            return;
        }

        _uploadProgress = new UploadProgress() { acquisition = this };

        _acquisitionManager = new AcquisitionManager()
        {
            VrCamera = VrCamera,
            XrOrigin = XrOrigin,
            Target = Target,
            AcquisitionSource = this,
        };

        // Added as a child so the manager enters the scene tree under this node.
        AddChild(_acquisitionManager);
    }

    public override void _Process(double delta)
    {
    }

    /// <summary>
    /// Set only after Start reports success and cleared after Stop completes; start, stop, pause
    /// and resume all check it first.
    /// </summary>
    private bool _isRecording = false;

    /// <summary>
    /// Starts the recording
    /// </summary>
    public void Wrap_StartRecording()
    {
        // The returned task is discarded, so the caller cannot await completion.
        _ = StartRecording();
    }
    private async Task StartRecording()
    {
        if (_isRecording)
        {
            GD.Print("Already recording");
            return;
        }

        GD.Print("Starting recording...");
        try
        {
            // Start the acquisition manager
            bool success = await _acquisitionManager.Start();

            if (success)
            {
                // Only a successful start enters the recording state; a false result leaves the
                // flag unchanged and emits RecordingError instead.
                _isRecording = true;
                GD.Print("Recording started");
            }
            else
            {
                GD.PrintErr("Failed to start recording");
                EmitSignal(SignalName.RecordingError, "Failed to start recording.");
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("Failed to start recording: " + ex.Message);
            EmitSignal(SignalName.RecordingError, ex.Message);
        }
    }

    public void Wrap_StopRecording()
    {
        _ = StopRecording();
    }
    /// <summary>
    /// Stops the recording
    /// </summary>
    private async Task StopRecording()
    {
        if (!_isRecording)
        {
            GD.Print("Not recording");
            return;
        }

        GD.Print("Stopping recording...");

        // Stop the acquisition manager
        await _acquisitionManager.Stop();

        // Cleared before the upload so that UploadData's own check does not call StopRecording
        // again.
        _isRecording = false;
        // Sent with "Success" before the upload begins; the upload's outcome arrives separately
        // through UploadStatus.
        EmitSignal(SignalName.RecordingResult, "Success");
        GD.Print("Recording stopped automatically - Starting upload process");

        // Automatically upload the data after stopping the recording
        await UploadData();
    }

    public void Wrap_PauseRecording()
    {
        _ = PauseRecording();
    }
    /// <summary>
    /// Pauses the recording for the predefined duration
    /// </summary>
    private async Task PauseRecording()
    {
        if (!_isRecording)
        {
            GD.Print("Not recording");
            return;
        }

        // Pausing needs an active, unpaused recording; ResumeRecording applies the mirror checks.
        if (_acquisitionManager.IsPaused)
        {
            GD.Print("Already paused");
            return;
        }

        GD.Print("Pausing recording...");

        // Pause the acquisition
        bool success = _acquisitionManager.Pause();

        if (success)
        {
            GD.Print("Recording paused - Will automatically resume after 2 seconds");
        }
        else
        {
            GD.PrintErr("Failed to pause recording");
        }
    }

    public void Wrap_ResumeRecording()
    {
        _ = ResumeRecording();
    }
    /// <summary>
    /// Resumes the recording
    /// </summary>
    private async Task ResumeRecording()
    {
        if (!_isRecording)
        {
            GD.Print("Not recording");
            return;
        }

        if (!_acquisitionManager.IsPaused)
        {
            GD.Print("Not paused");
            return;
        }

        GD.Print("Resuming recording...");

        // Resume the acquisition
        bool success = _acquisitionManager.Resume();

        if (success)
        {
            GD.Print("Recording resumed");
        }
        else
        {
            GD.PrintErr("Failed to resume recording");
        }
    }

    /// <summary>
    /// Uploads the recorded data
    /// </summary>
    private async Task UploadData()
    {
        // True only when called directly, because StopRecording clears the flag before it calls
        // here.
        if (_isRecording)
        {
            await StopRecording();
        }

        GD.Print("Uploading data...");
        EmitSignal(SignalName.UploadStatus, "Uploading");

        try
        {
            // Upload the data
            bool success = await _acquisitionManager.UploadData(UserDataManager.Instance.UserId, null, _uploadProgress);

            if (success)
            {
                GD.Print("Data uploaded successfully");
                EmitSignal(SignalName.UploadStatus, "Success");
            }
            else
            {
                GD.PrintErr("Failed to upload data");
                EmitSignal(SignalName.UploadStatus, "Failed to process capture.");
            }
        }
        catch (Exception ex)
        {
            // The raw exception message shares the UploadStatus signal with "Uploading" and
            // "Success", so listeners must treat any other string as an error.
            EmitSignal(SignalName.UploadStatus, ex.Message);
        }
    }

    /// <summary>
    /// Clean up resources when the node is removed
    /// </summary>
    public override void _ExitTree()
    {
        if (_isRecording)
        {
            // Stopping here also starts the upload, and that task is discarded as the node leaves
            // the tree.
            _ = StopRecording();
        }
    }
}
