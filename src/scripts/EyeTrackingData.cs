using OpenCvSharp;

/// <summary>
/// One gaze estimate: normalized screen positions of both eyes and the eye images they came from
/// </summary>
public struct EyeTrackingData
{
    public float LeftEyeX;
    public float LeftEyeY;
    public float RightEyeX;
    public float RightEyeY;
    public float Confidence;
    public Mat LeftEyeImage;
    public Mat RightEyeImage;
    public long Timestamp;
}
