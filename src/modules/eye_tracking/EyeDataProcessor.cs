/*
 * Checks whether an eye sample is fresh enough for a frame by comparing timestamps against a
 * settable maximum age.
 */
using Godot;
using OpenCvSharp;

public class EyeDataProcessor
{
    public float MaxEyeDataAge { get; set; } = 0.1f;

    public EyeDataProcessor()
    {
    }

    public bool ValidateEyeData(EyeData eyeData, float frameTimestamp)
    {
        if (eyeData == null)
            return false;

        float age = frameTimestamp - eyeData.Timestamp;
        // A sample stamped after the frame fails. For example, a frame at 1.05 and a sample at 1.0
        // give an age of 0.05, which passes.
        bool isValid = age >= 0f && age <= MaxEyeDataAge;

        return isValid;
    }
}
