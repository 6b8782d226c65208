using Godot;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ETPreferences;

namespace BSEnroll
{
    /// <summary>
    /// The user behind the testing token, and the backend calls made for that user:
    /// trained models, model downloads and training jobs
    /// </summary>
    public partial class UserDataManager : Node
    {
        [Signal]
        public delegate void UserIdChangedEventHandler(string userId);

        [Signal]
        public delegate void UserTrainedModelsChangedEventHandler(Godot.Collections.Array<string> userTrainedModels);

        private static UserDataManager _instance;
        /// <summary>
        /// The instance is created on first use, and its constructor reads the command line at that
        /// moment.
        /// </summary>
        public static UserDataManager Instance => _instance ??= new UserDataManager();

        /// <summary>
        /// One client serves every request.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();

        private string _testingToken = "";

        public string UserId { get; private set; } = "";

        // Started by the main app as BeyondETEnroll.exe --user-id X --token Y --enroll 1
        public bool IsEnrollmentInstance { get; private set; }

        public string TestingToken
        {
            get => _testingToken;
            set
            {
                // Null becomes "", so the stale check in LookupTokenAsync compares strings.
                // Setting the token always starts a new lookup.
                _testingToken = value ?? "";
                // The lookup is not awaited; its failures are logged inside it.
                _ = LookupTokenAsync(_testingToken);
            }
        }

        public UserDataManager()
        {
            string[] args = OS.GetCmdlineArgs();
            IsEnrollmentInstance = GetArgument(args, "--enroll") == "1";

            // An enrollment instance takes its user and token from the arguments and sets the
            // field directly, so no lookup runs.
            if (IsEnrollmentInstance)
            {
                UserId = GetArgument(args, "--user-id") ?? "";
                _testingToken = GetArgument(args, "--token") ?? "";
            }
            else
            {
                TestingToken = ET_Preferences.Instance.user_testing_token;
            }
        }

        private static string GetArgument(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            // A flag with no value after it gives null: "--token" as the last argument gives null.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        /// <summary>
        /// Looks the token up at the backend; the answer for a token replaced meanwhile is dropped
        /// </summary>
        private async Task LookupTokenAsync(string token)
        {
            string userId = "";
            var models = new Godot.Collections.Array<string>();

            // A blank token still emits the signals below, with an empty user id and no models.
            if (!string.IsNullOrWhiteSpace(token))
            {
                try
                {
                    using var response = await SendAsync(HttpMethod.Get, "/api/user", null, token);
                    if (response.IsSuccessStatusCode)
                    {
                        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                        // A missing property throws and is caught, and the signals then carry
                        // whatever was read before it.
                        userId = json.RootElement.GetProperty("user_id").GetString();
                        foreach (var model in json.RootElement.GetProperty("models").EnumerateArray())
                        {
                            models.Add(model.GetString());
                        }
                    }
                    else
                    {
                        GD.PrintErr($"Testing token refused by the backend ({(int)response.StatusCode})");
                    }
                }
                catch (Exception e)
                {
                    GD.PrintErr($"Failed to look up testing token: {e.Message}");
                }
            }

            // Another token may have been set while this one was awaited. Its answer is dropped so
            // that only the newest token sets UserId.
            if (token != _testingToken)
            {
                return;
            }

            UserId = userId;
            EmitSignal(SignalName.UserIdChanged, userId);
            EmitSignal(SignalName.UserTrainedModelsChanged, models);
        }

        public async Task DownloadModelAsync(string modelPath, string systemPath)
        {
            GD.Print($"Downloading model {modelPath}");
            using var response = await SendAsync(HttpMethod.Get, "/api/models/" + modelPath, null, TestingToken);
            // A non-success status throws HttpRequestException, and nothing is written.
            response.EnsureSuccessStatusCode();

            Directory.CreateDirectory(Path.GetDirectoryName(systemPath));
            // The whole file is held in memory before it is written.
            await File.WriteAllBytesAsync(systemPath, await response.Content.ReadAsByteArrayAsync());
            GD.Print($"Model downloaded to: {systemPath}");
        }

        public async Task<bool> EnqueueTrainingJobAsync(string s3Path)
        {
            var body = new StringContent(JsonSerializer.Serialize(new { s3_path = s3Path }), Encoding.UTF8, "application/json");
            using var response = await SendAsync(HttpMethod.Post, "/api/training_jobs", body, TestingToken);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sends a request to the backend set in the preferences, authorized by the given token
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content, string token)
        {
            var request = new HttpRequestMessage(method, ET_Preferences.Instance.backend_url.TrimEnd('/') + path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await _httpClient.SendAsync(request);
        }
    }
}
