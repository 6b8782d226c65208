using System;
using System.Threading.Tasks;
using BSEnroll;
using Godot;

/// <summary>
/// Utility class to help with training job requests
/// </summary>
public class TrainingJobManager
{
    /// <summary>
    /// Enqueues a training job for the specified S3 data path
    /// </summary>
    public static async Task<bool> EnqueueTrainingJob(string s3Path)
    {
        if (string.IsNullOrEmpty(s3Path))
        {
            GD.PrintErr("Cannot enqueue training job: S3 path is empty");
            return false;
        }

        try
        {
            GD.Print($"Enqueueing training job for data at: {s3Path}");

            // Make the API request
            bool success = await UserDataManager.Instance.EnqueueTrainingJobAsync(s3Path);

            if (success)
            {
                GD.Print("Training job enqueued successfully");
            }
            else
            {
                GD.PrintErr("Failed to enqueue training job");
            }

            return success;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Error enqueueing training job: {ex.Message}");
            GD.PrintErr(ex.StackTrace);
            return false;
        }
    }
}
