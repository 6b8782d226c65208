/*
 * Runs a single-instance eye-tracking app: _Ready starts a profiling session and takes a named
 * system mutex. If another process already holds the mutex, it shows an error dialog, sets
 * hault_render on the UI and returns without wiring anything. Otherwise it routes UI camera events
 * to the camera manager and model selections through ModelDownloadManager into
 * GazeEstimation.LoadModel, then creates four output consumers and registers them with gaze
 * estimation. Each frame, _Process copies the preference flags onto the consumers' Enabled
 * switches; _ExitTree ends profiling and releases the mutex only when this process owns it.
 */
using Godot;
using System;
using System.Threading;
using Mutex = System.Threading.Mutex;
using BSEnroll;
using ETPreferences;


/*
This script initializes and manages the application's core components:
    1 - Configures session for profiling (Instrumentor)
    2 - Checks if an instance of the app is already running
        - If true then open dialog window, disable UI interaction and close app
    3 - Sets up event handlers for UI and consumers lifecycles
    4 - Registers Data consumers to gaze estimation component
*/
public partial class Main : Node
    {
        // Components
        private Ui ui;
        private GazeEstimation gazeEstimation;
        private VRChatConsumer vrchatConsumer;
        private MemmapConsumer memmapConsumer;
        private VRCFT.VRCFTConsumer vrcftConsumer;
        private DebugViewer debugViewer;

        //Models
        ModelDownloadManager modelDownloadManager = new ModelDownloadManager();

        // single instance mutex
        private static Mutex mutex;
        /// <summary>
        /// Set from createdNew, because ReleaseMutex throws when called by a process that does not
        /// own the mutex.
        /// </summary>
        private static bool ownsMutex;
        private const string MutexName = "com_ralribex_et_process";
        
        // Preferences
        ET_Preferences etSettings = ET_Preferences.Instance;

        public override void _Ready()
        {
            Profiling.Enabled = true;
            Instrumentor.Get().BeginSession("Beyond Eyetracking", "results.json");

            bool createdNew;
            // Asking for initial ownership only succeeds when the mutex is newly created; if
            // another process holds the name, createdNew is false and this process gets no
            // ownership.
            mutex = new Mutex(true, MutexName, out createdNew);
            ownsMutex = createdNew;

            ui = GetNode<Ui>("UI");

            if (!createdNew)
            {
                // Another instance is running
                ShowStartupError();
                // The early return leaves gazeEstimation and every consumer null, which is why
                // _Process null-checks each one.
                ui.hault_render = true;
                return;
            }

            gazeEstimation = GetNode<GazeEstimation>("GazeEstimation");
            // Connect UI signals to consumer methods
            ui.EnableCamera += async () =>
            {
                // If initial camera fails, then start search for camera
                var success = await gazeEstimation.cameraManager.InitializeCamera();
                // If the initial camera fails to start, this falls back to searching for a camera
                // instead of leaving the camera off.
                if (!success){
                    gazeEstimation.cameraManager.StartCameraSearch();
                }  
            };
            ui.DisableCamera += () => gazeEstimation.cameraManager.ReleaseCamera();
            ui.cameraManager = gazeEstimation.cameraManager;

            ui.ModelSelected += (modelName) => modelDownloadManager.OnModelSelected(modelName);
            modelDownloadManager.ModelReady += (modelPath) => {
                String localizedPath = ProjectSettings.GlobalizePath(modelPath);
                // The path is globalized before the check so each file appears once in
                // downloaded_models, and the settings file is only rewritten when the list
                // actually changes.
                if (!etSettings.downloaded_models.Contains(localizedPath))
                {
                    etSettings.downloaded_models.Add(localizedPath);
                    EyeTrackingPreferences.WriteSettingsFile();
                }
                // LoadModel gets the path exactly as ModelReady delivered it, not the globalized
                // copy stored in preferences.
                gazeEstimation.LoadModel(modelPath);
            };

            // Initialize consumers
            vrchatConsumer = new VRChatConsumer("VRChat Consumer", "127.0.0.1", 9000);
            memmapConsumer = new MemmapConsumer("Memmap Consumer");
            vrcftConsumer = new VRCFT.VRCFTConsumer("VRCFT Consumer");
            debugViewer = new DebugViewer("Debug Viewer");

            // Registering consumers with the GazeEstimation node
            gazeEstimation.RegisterObserver(vrchatConsumer);
            gazeEstimation.RegisterObserver(debugViewer);
            gazeEstimation.RegisterObserver(memmapConsumer);
            gazeEstimation.RegisterObserver(vrcftConsumer);
        }

        private void ShowStartupError()
        {
            var dialog = new AcceptDialog
            {
                DialogText = UserDataManager.Instance.IsEnrollmentInstance ? $"Failed to start enrollment!\nTry opening SteamVR beforehand or set \"OpenXR Runtime\" to SteamVR."
            : $"Beyond Eyetracking is already running.",
                Name = "AlreadyRunningDialog",
                Title = "Error"
            };

            // Exclusive keeps input on the dialog, so the rest of the UI can't be used while the
            // error is showing.
            dialog.Exclusive = true;
            AddChild(dialog);
            // Both confirm and cancel quit the application, so every way of closing the dialog
            // ends this second instance.
            dialog.Connect("confirmed", new Callable(this, nameof(OnDialogClosed)));
            dialog.Connect("canceled", new Callable(this, nameof(OnDialogClosed)));

            dialog.PopupCentered();
        }

        private void OnDialogClosed()
        {
            // Exit method
            GetTree().Quit();
        }

        public override void _Process(double delta)
        {
            if (etSettings != null)
            {
                // Since this runs every frame, toggling a preference turns a consumer on or off by
                // the next frame without re-registering it.
                if (vrchatConsumer != null) vrchatConsumer.Enabled = etSettings.submit_to_vrchat_osc;
                if (memmapConsumer != null) memmapConsumer.Enabled = etSettings.submit_to_openxr;
                if (vrcftConsumer != null) vrcftConsumer.Enabled = etSettings.submit_to_vrcft;
                if (debugViewer != null) debugViewer.Enabled = etSettings.submit_to_viewer;
            }
            
        }

        public override void _ExitTree()
        {
            Instrumentor.Get().EndSession();
            GD.Print("Ending session");
            // A second instance that never owned the mutex skips the release.
            if (ownsMutex)
            {
                mutex?.ReleaseMutex();
            }
            
        }
        
    }
