using Godot;
using OpenCvSharp;

public partial class DebugViewer : EyeTrackingConsumer
{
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

    public DebugViewer(string name = "Debug Viewer") : base(name)
    {
        _leftEyeXFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _leftEyeYFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _rightEyeXFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
        _rightEyeYFilter = new OneEuroFilter(MinCutoff, Beta, DCutoff);
    }

    /// <summary>
    /// Draws raw (white) and filtered (green) gaze over each eye image that is present. A missing
    /// image skips only that eye, but all four filters still advance every frame.
    /// </summary>
    protected override void ProcessData(EyeTrackingData data)
    {
        // Filter with the parameters as they are set now
        foreach (var filter in new[] { _leftEyeXFilter, _leftEyeYFilter, _rightEyeXFilter, _rightEyeYFilter })
            (filter.MinCutoff, filter.Beta, filter.DCutoff) = (MinCutoff, Beta, DCutoff);
        // Engine ticks in milliseconds become seconds, so 2500 ms gives 2.5.
        float timestamp = Time.GetTicksMsec() / 1000f;

        var leftX = _leftEyeXFilter.Filter(data.LeftEyeX, timestamp);
        var leftY = _leftEyeYFilter.Filter(data.LeftEyeY, timestamp);
        var rightX = _rightEyeXFilter.Filter(data.RightEyeX, timestamp);
        var rightY = _rightEyeYFilter.Filter(data.RightEyeY, timestamp);

        if (data.LeftEyeImage != null)
        {
            // Drawing goes onto a copy so the incoming image stays unmarked, and the using
            // disposes the copy's native memory each frame.
            using var leftEyeImageWithData = data.LeftEyeImage.Clone();
            DrawGrid(leftEyeImageWithData);
            DrawEyePosition(leftEyeImageWithData, data.LeftEyeX, data.LeftEyeY, new Scalar(255, 255, 255), "Raw");
            DrawEyePosition(leftEyeImageWithData, leftX, leftY, new Scalar(0, 255, 0), "Filtered");
            Cv2.ImShow("Left Eye", leftEyeImageWithData);
        }

        if (data.RightEyeImage != null)
        {
            using var rightEyeImageWithData = data.RightEyeImage.Clone();
            DrawGrid(rightEyeImageWithData);
            DrawEyePosition(rightEyeImageWithData, data.RightEyeX, data.RightEyeY, new Scalar(255, 255, 255), "Raw");
            DrawEyePosition(rightEyeImageWithData, rightX, rightY, new Scalar(0, 255, 0), "Filtered");
            Cv2.ImShow("Right Eye", rightEyeImageWithData);
        }

        // OpenCV HighGUI windows only repaint while events are pumped, so without this
        // one-millisecond wait the ImShow windows stay blank or frozen.
        Cv2.WaitKey(1);
    }

    private void DrawGrid(Mat image)
    {
        int height = image.Height;
        int width = image.Width;

        // Draw vertical lines and labels
        for (int i = 0; i <= 4; i++)
        {
            int x = (int)(width * i / 4.0);
            Cv2.Line(image, new Point(x, 0), new Point(x, height), new Scalar(128, 128, 128), 1);
            float normalizedX = i / 4.0f;
            Cv2.PutText(image, $"{normalizedX:F1}", new Point(x + 5, 20), HersheyFonts.HersheySimplex, 0.5, new Scalar(255, 255, 255), 1);
        }

        // Draw horizontal lines and labels
        for (int i = 0; i <= 4; i++)
        {
            int y = (int)(height * i / 4.0);
            Cv2.Line(image, new Point(0, y), new Point(width, y), new Scalar(128, 128, 128), 1);
            float normalizedY = i / 4.0f;
            Cv2.PutText(image, $"{normalizedY:F1}", new Point(5, y + 20), HersheyFonts.HersheySimplex, 0.5, new Scalar(255, 255, 255), 1);
        }
    }

    private void DrawEyePosition(Mat image, float eyeX, float eyeY, Scalar color, string label)
    {
        int height = image.Height;
        int width = image.Width;
        int x = (int)(eyeX * width);
        // Image rows count down from the top, so eyeY is flipped: eyeY 0.25 on a 400-pixel-high
        // image lands at row 300.
        int y = (int)((1 - eyeY) * height);
        Cv2.Circle(image, new Point(x, y), 5, color, -1);
        Cv2.PutText(image, $"{label}: ({eyeX:F2}, {eyeY:F2})", new Point(x + 10, y), HersheyFonts.HersheySimplex, 0.5, color, 1);
    }
}
