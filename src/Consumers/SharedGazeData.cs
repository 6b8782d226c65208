using System.Runtime.InteropServices;

/// <summary>
/// Gaze data as MemmapConsumer writes it to shared memory for the OpenXR layer
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SharedGazeData
{
    // Gaze direction of each eye and of both combined
    public float LeftEyeX;
    public float LeftEyeY;
    public float LeftEyeZ;
    public float RightEyeX;
    public float RightEyeY;
    public float RightEyeZ;
    public float CombinedX;
    public float CombinedY;
    public float CombinedZ;
    public float Confidence;
    // Unix time in milliseconds
    public long Timestamp;
    // 1 while the data is valid, 0 otherwise
    public int IsValid;
}
