using Godot;
using System;

/// <summary>
/// Sends gaze to VRChat as its OSC eye-tracking message (pitch and yaw of each eye, in degrees)
/// </summary>
public partial class VRChatConsumer : EyeTrackingConsumer
{
    /// <summary>
    /// VRChat reads this address as four floats in the order left pitch, left yaw, right pitch,
    /// right yaw; SendGaze keeps that order.
    /// </summary>
    private const string EyeAddress = "/tracking/eye/LeftRightPitchYaw";

    private readonly string _ip;
    private readonly int _port;
    private OscClient _oscClient;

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

    public VRChatConsumer(string name, string ip, int port) : base(name)
    {
        _ip = ip;
        _port = port;
        // Property initializers run before this body, so the filters start with the default
        // exported values. ProcessData copies the current values into them on every frame.
        _leftEyeXFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _leftEyeYFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _rightEyeXFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _rightEyeYFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);

        // Throwing here means the consumer is never built. In Main that stops _Ready before any
        // consumer is registered.
        _frustumLoader = new FrustumLoader("recorded_data/frustum_data.json");
        if (!_frustumLoader.LoadFrustumData())
        {
            GD.PrintErr("Failed to load frustum data. Eye tracking will not function without frustum data.");
            throw new InvalidOperationException($"Frustum data is required for {name} to function properly.");
        }

        _oscClient = new OscClient(_ip, _port);
    }

    protected override void ProcessData(EyeTrackingData data)
    {
        // The field is read once, so a Disable that nulls it after the check cannot hand null to
        // SendGaze.
        var oscClient = _oscClient;
        if (oscClient == null) return;

        // Filter with the parameters as they are set now
        foreach (var filter in new[] { _leftEyeXFilter, _leftEyeYFilter, _rightEyeXFilter, _rightEyeYFilter })
            (filter.MinCutoff, filter.Beta, filter.DCutoff) = (MinCutoff, Beta, DCutoff);

        // Apply filters to get filtered eye positions; the left eye stands in for a missing right eye
        float timestamp = Time.GetTicksMsec() / 1000f;
        var leftX = _leftEyeXFilter.Filter(data.LeftEyeX, timestamp);
        var leftY = _leftEyeYFilter.Filter(data.LeftEyeY, timestamp);
        // Only an exact (0, 0) counts as a missing right eye. The right filters are then not fed,
        // and the right angles are computed from the filtered left position.
        bool rightEmpty = data.RightEyeX == 0f && data.RightEyeY == 0f;
        var rightX = rightEmpty ? leftX : _rightEyeXFilter.Filter(data.RightEyeX, timestamp);
        var rightY = rightEmpty ? leftY : _rightEyeYFilter.Filter(data.RightEyeY, timestamp);

        // Convert screen position to view angles (X: yaw, Y: pitch)
        var leftEyeAngles = _frustumLoader.ScreenPositionToViewAngles(new Vector2(leftX, leftY), true);
        var rightEyeAngles = _frustumLoader.ScreenPositionToViewAngles(new Vector2(rightX, rightY), false);

        // Angles come back as X = yaw and Y = pitch, so Y goes first for each eye.
        SendGaze(oscClient, leftEyeAngles.Y, leftEyeAngles.X, rightEyeAngles.Y, rightEyeAngles.X);
    }

    protected virtual void SendGaze(OscClient oscClient, float leftPitch, float leftYaw, float rightPitch, float rightYaw)
    {
        oscClient.SendMessage(EyeAddress, new float[] { leftPitch, leftYaw, rightPitch, rightYaw });
    }

    public override void Enable()
    {
        base.Enable();
        // The constructor already opened a client, so this only reopens one after Disable.
        _oscClient ??= new OscClient(_ip, _port);
    }

    public override void Disable()
    {
        base.Disable();
        _oscClient?.Close();
        _oscClient = null;
        GD.Print($"{Name}: OSC client closed");
    }
}
