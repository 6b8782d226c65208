using Godot;
using System;
using OpenCvSharp;
using static OpenCvSharp.Cv2;

// Simple visualizer for rerun.io integration
// Note: This is a placeholder until the actual rerun.io C# SDK is available
public class Visualizer
{
    private bool _initialized = false;
    
    // Initialize the visualizer
    public void InitRerun()
    {
        // In a real implementation, this would initialize the rerun.io C# SDK
        _initialized = true;
        GD.Print("Visualizer initialized");
    }
    
    // Update visualization with camera frame and eye data
    public void UpdateVisualization(int frameCount, Mat frame, EyeData eyeData)
    {
        if (!_initialized)
        {
            GD.PrintErr("Visualizer not initialized. Call InitRerun() first.");
            return;
        }
        
        // In a real implementation, this would send the frame and data to rerun.io
        // For now, we'll just log eye positions
        
        // Draw eye positions on the frame (for demonstration)
        DrawEyePositions(frame, eyeData);
        
        GD.Print($"Visualizing frame {frameCount} with eye positions: " +
                 $"L({eyeData.LeftPos.X:F2}, {eyeData.LeftPos.Y:F2}), " +
                 $"R({eyeData.RightPos.X:F2}, {eyeData.RightPos.Y:F2})");
    }
    
    // Helper method to draw eye positions on the frame
    private void DrawEyePositions(Mat frame, EyeData eyeData)
    {
        // Convert normalized coordinates to pixel coordinates
        int leftX = (int)(eyeData.LeftPos.X * frame.Width);
        int leftY = (int)(eyeData.LeftPos.Y * frame.Height);
        int rightX = (int)(eyeData.RightPos.X * frame.Width);
        int rightY = (int)(eyeData.RightPos.Y * frame.Height);
        
        // Draw circles at eye positions
        Cv2.Circle(frame, new OpenCvSharp.Point(leftX, leftY), 10, new Scalar(0, 0, 255), -1);
        Cv2.Circle(frame, new OpenCvSharp.Point(rightX, rightY), 10, new Scalar(255, 0, 0), -1);
    }
}
