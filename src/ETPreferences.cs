using Godot;
using System;
using System.IO;
using System.Text.Json;

namespace ETPreferences
{
    /// <summary>
    /// The user's settings, kept in one JSON file under user://
    /// </summary>
    public class ET_Preferences
    {
        private static ET_Preferences _instance;
        public static ET_Preferences Instance => _instance ??= EyeTrackingPreferences.ReadSettingsFile();

        public bool camera_enabled { get; set; } = true;
        public bool submit_to_vrchat_osc { get; set; } = true;
        public bool submit_to_vrcft { get; set; } = false;
        public bool submit_to_viewer { get; set; } = false;
        public bool submit_to_openxr { get; set; } = false;
        public string selected_model { get; set; } = "";
        public Godot.Collections.Array<string> downloaded_models { get; set; } = new Godot.Collections.Array<string>();
        public string user_testing_token { get; set; } = "";
        public string backend_url { get; set; } = "http://127.0.0.1:5080";
    }

    public static class EyeTrackingPreferences
    {
        private const string SettingsPath = "user://et_settings.json";
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        public static ET_Preferences ReadSettingsFile()
        {
            string path = ProjectSettings.GlobalizePath(SettingsPath);
            try
            {
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<ET_Preferences>(File.ReadAllText(path), Options) ?? new ET_Preferences();
                }
            }
            catch (Exception e)
            {
                GD.PrintErr($"Failed to read settings file {path}: {e.Message}");
            }
            return new ET_Preferences();
        }

        public static void WriteSettingsFile()
        {
            string path = ProjectSettings.GlobalizePath(SettingsPath);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(ET_Preferences.Instance, Options));
            }
            catch (Exception e)
            {
                GD.PrintErr($"Failed to write settings file {path}: {e.Message}");
            }
        }
    }
}
