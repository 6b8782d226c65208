using Godot; // For GD.Print and Node
using System;
using System.IO;
using System.Collections.Generic;
using BSEnroll;

/*
Responsible for downloading selected models and making sure that
selected model can't be multiple files with same name.
*/

public partial class ModelDownloadManager : Node
{
    [Signal]
    public delegate void ModelReadyEventHandler(string modelPath);

    public async void OnModelSelected(string modelPath)
    {
        GD.Print("Model selected: " + modelPath);

        // Check if file exists locally
        if (File.Exists(modelPath))
        {
            // An existing local path is passed on unchanged, with no download.
            EmitSignal(SignalName.ModelReady, modelPath);
            return;
        }

        // Otherwise, construct local file name from parent folder and file name
        string fileName = Path.GetFileName(modelPath);
        string parentFolderName = Path.GetFileName(Path.GetDirectoryName(modelPath));
        // The parent folder is part of the name, so models with the same file name in different
        // folders stay apart; "abc/gaze.model" is stored as "abc_gaze.model".
        string downloadName = parentFolderName + "_" + fileName;
        string localPath = Path.Combine("user://models", downloadName);
        string systemPath = ProjectSettings.GlobalizePath(localPath);

        // Download if file does not exist
        if (!File.Exists(systemPath))
        {
            // Remove older versions of this model
            RemoveOldVersions(downloadName);

            GD.Print("Model not found locally, downloading...");
            // A failed download throws here, so ModelReady is not emitted for it.
            await UserDataManager.Instance.DownloadModelAsync(modelPath, systemPath);
        }

        // Emit signal when file is available
        EmitSignal(SignalName.ModelReady, systemPath);
    }

    /// <summary>
    /// Removes the "(n)" numbering and everything after it, or else the extension, so that comparisons work across variations.
    /// Example:
    ///   "Model(1).onnx" → "Model"
    ///   "Model.onnx"    → "Model"
    /// </summary>
    private string GetBaseModelName(string fileName)
    {
        int parenIndex = fileName.IndexOf('(');
        // A "(" at index 0 is ignored, and the extension is dropped instead: "(1)x.onnx" gives
        // "(1)x".
        return parenIndex > 0 ? fileName.Substring(0, parenIndex) : Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// Finds all files in user://models whose base name matches the given file name's base.
    /// Returns their file names (not paths).
    /// </summary>
    private List<string> FindModelVariants(string fileName)
    {
        var result = new List<string>();
        string baseName = GetBaseModelName(fileName);
        string userDir = ProjectSettings.GlobalizePath("user://models");

        if (!Directory.Exists(userDir))
            return result;

        foreach (var path in Directory.GetFiles(userDir))
        {
            string candidateFileName = Path.GetFileName(path);
            // Files match on the base name alone, whatever their extension.
            if (GetBaseModelName(candidateFileName) == baseName)
            {
                result.Add(candidateFileName);
            }
        }

        return result;
    }

    /// <summary>
    /// Removes (using C# Delete) all older versions of a model file in user://models
    /// whose base name matches the one provided.
    /// </summary>
    private void RemoveOldVersions(string newModelFileName)
    {
        foreach (var variant in FindModelVariants(newModelFileName))
        {
            // The new file itself is never deleted, even if it already exists.
            if (variant == newModelFileName)
                continue; // skip the new version

            string variantPath = Path.Combine("user://models", variant);
            variantPath = ProjectSettings.GlobalizePath(variantPath);
            GD.Print("Removing old model: " + variantPath);

            try
            {
                File.Delete(variantPath);
                GD.Print("Successfully removed old model: " + variantPath);
            }
            catch
            {
                GD.PrintErr("Failed to remove old model: " + variantPath);
            }
        }
    }
}
