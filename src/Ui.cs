/*
 * Draws one full-window ImGui settings panel every Godot frame and keeps eyetracking preferences
 * on the ET_Preferences singleton, saving each checkbox or model choice with
 * EyeTrackingPreferences.WriteSettingsFile. The model list arrives from UserDataManager's
 * trained-models event, or from downloaded_models polled every five seconds while no user ID is
 * set. Both paths run through OnUserTrainedModelsChanged, which resets the selection and restores
 * the saved model. Choosing a model emits a camera enable or disable signal and then
 * ModelSelected. Enrollment either starts an external enroll executable with the user ID and
 * token, or switches to an enroll scene when that executable is not found.
 */
using Godot;
using System;
using BSEnroll;
using ImGuiNET;
using System.Numerics;
using ETPreferences;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Net.Http;
using Microsoft.ML.OnnxRuntime;
using OpenCvSharp;
using Vector2 = System.Numerics.Vector2;
using Vector4 = System.Numerics.Vector4;

public partial class Ui : Node
{
	/// <summary>
	/// Model paths shown in the combo; selectedModelIndex and SelectModel index into this array, so
	/// any index is only valid for the current array.
	/// </summary>
	[Export]
	public Godot.Collections.Array<string> model_names { get; set; } = new Godot.Collections.Array<string>();
	/// <summary>
	/// When true, _Process returns at once: no FPS change, no model polling and no window is drawn.
	/// </summary>
	public bool hault_render { get; set; } = false;
	/// <summary>
	/// May be null; the error banner is shown only when it is set and reports CameraProcessTaken.
	/// </summary>
	public CameraManager cameraManager { get; set; }
	/// <summary>
	/// -1 means nothing is selected, and the combo shows "None Selected".
	/// </summary>
	private int selectedModelIndex = -1;
	private float windowScale = 1.0f;
	private float checkboxScale = 1.5f;
	private float modelUIScale = 1.5f;
	private static float popup_buttonWidth = 70f;
	private static float popup_spacing = 10f;
	/// <summary>
	/// Depends on the two fields above being initialized first: 70 * 2 + 10 = 150, used to center
	/// the popup's two buttons.
	/// </summary>
	private static float popup_totalWidth = popup_buttonWidth * 2 + popup_spacing;

	/// <summary>
	/// Accumulates frame delta in seconds and is reset to zero, not reduced, so any overshoot past
	/// the interval is dropped.
	/// </summary>
	private float modelCheckTimer = 0f;
	private const float MODEL_CHECK_INTERVAL = 5f; // seconds
	/// <summary>
	/// While false, the agreement text and link in the enrollment popup are not drawn.
	/// </summary>
	private bool ENABLE_POLICY_NOTICE = false; // Skip agreement
	private const int UI_FPS = 60;
	private const int UI_unfocus_FPS = 10; // Reduced FPS when unfocused
	private const string agreement_link = "https://github.com/";

	// Get reference to ET_Preferences singleton
	private ET_Preferences etSettings => ET_Preferences.Instance;

	[Signal]
	public delegate void ModelSelectedEventHandler(string modelPath);
	[Signal]
	public delegate void DisableCameraEventHandler();
	[Signal]
	public delegate void EnableCameraEventHandler();

	/// <summary>
	/// Subscriptions are paired with the removals in _ExitTree, so the singleton stops calling this
	/// node once it leaves the tree.
	/// </summary>
	public override void _EnterTree()
	{
		UserDataManager.Instance.UserIdChanged += OnUserIdChanged;
		UserDataManager.Instance.UserTrainedModelsChanged += OnUserTrainedModelsChanged;
	}

	public override void _ExitTree()
	{
		UserDataManager.Instance.UserIdChanged -= OnUserIdChanged;
		UserDataManager.Instance.UserTrainedModelsChanged -= OnUserTrainedModelsChanged;
	}

	public override void _Process(double delta)
	{
		if (hault_render)
		{
			return;
		}

		// Lower the frame rate while the window is not focused
		Engine.MaxFps = DisplayServer.WindowIsFocused() ? UI_FPS : UI_unfocus_FPS;

		// Offer the models downloaded before when there is no user
		modelCheckTimer += (float)delta;
		// At 60 FPS, delta is about 0.0167, so this fires roughly every 300 frames.
		if (modelCheckTimer >= MODEL_CHECK_INTERVAL)
		{
			modelCheckTimer = 0f;
			UpdateDownloadedModels();
		}

		// The window is pinned to the origin, so window-local positions match the screen positions
		// used by the draw list below.
		ImGui.SetNextWindowPos(Vector2.Zero);
		ImGui.SetNextWindowSize(ImGui.GetIO().DisplaySize);
		ImGui.Begin("Beyond Eyetracking", ImGuiWindowFlags.NoDecoration | ImGuiWindowFlags.NoMove);
		ImGui.SetWindowFontScale(windowScale);
		RenderHomeSettings();
		ImGui.End();
	}

	// Function to update downloaded models
	private void UpdateDownloadedModels()
	{
		// Runs only without a user ID, so models from a user take priority. After the assignment
		// below, both names hold the same array, so the refresh does not repeat until
		// downloaded_models becomes a different array.
		if (etSettings.downloaded_models.Count > 0 &&
			model_names != etSettings.downloaded_models &&
			string.IsNullOrEmpty(UserDataManager.Instance.UserId))
		{
			// Update model_names with the found models
			model_names = etSettings.downloaded_models;
			// Reuses the event handler, so the saved selection is restored for downloaded models
			// too.
			OnUserTrainedModelsChanged(model_names);
		}
	}

	private void OnUserIdChanged(string newUserId)
	{
		// Blank IDs are ignored. The current token is written to preferences and saved only here,
		// not when the token field is edited.
		if (!string.IsNullOrWhiteSpace(newUserId))
		{
			// Update the preference setting
			etSettings.user_testing_token = UserDataManager.Instance.TestingToken;
			EyeTrackingPreferences.WriteSettingsFile();
			GD.Print($"User ID changed to: {newUserId}");
		}
	}
	/// <summary>
	/// The index is reset before searching, so a stale index never points into the new list. The
	/// saved selected_model is matched by exact string, and the first match is selected, which
	/// emits signals. With no match the selection stays -1.
	/// </summary>
	private void OnUserTrainedModelsChanged(Godot.Collections.Array<string> newUserTrainedModels)
	{
		model_names = newUserTrainedModels;
		selectedModelIndex = -1;

		if (!string.IsNullOrEmpty(etSettings.selected_model))
		{
			for (int i = 0; i < model_names.Count; i++)
			{
				if (model_names[i] == etSettings.selected_model)
				{
					SelectModel(i);
					break;
				}
			}
		}

		GD.Print($"User trained models changed to: {string.Join(", ", newUserTrainedModels)}");
	}

	private void OpenLink(string url)
	{
		try
		{
			// UseShellExecute lets the OS open the URL with its default handler; failures are only
			// logged.
			var psi = new ProcessStartInfo
			{
				FileName = url,
				UseShellExecute = true
			};
			Process.Start(psi);
		}
		catch (System.Exception ex)
		{
			GD.PrintErr("Failed to open URL: ", ex.Message);
		}
	}

	public void ChangeToken(string newToken)
	{
		// Update the testing token
		UserDataManager.Instance.TestingToken = newToken;
	}

	/// <summary>
	/// modelIndex must be a valid position in model_names. The camera signal is emitted before
	/// ModelSelected, so receivers see the camera state first.
	/// </summary>
	private void SelectModel(int modelIndex)
	{
		selectedModelIndex = modelIndex;

		if (etSettings.camera_enabled)
		{
			EmitSignal(SignalName.EnableCamera);
		}
		else
		{
			EmitSignal(SignalName.DisableCamera);
		}

		EmitSignal(SignalName.ModelSelected, model_names[modelIndex]);
		GD.Print($"Selected model: {model_names[modelIndex]}");
	}

	private void RenderHomeSettings()
	{
		// Get window size for responsive layout
		Vector2 windowSize = ImGui.GetWindowSize();

		// Heading text - centered and larger
		string headingText = "Eyetracking Settings (Test)";


		if (cameraManager != null && cameraManager.CameraProcessTaken) // Display Error Message
		{
			// A box 98% of the window wide and 25 tall, centered horizontally. For example, an
			// 800-wide window gives a 784-wide box starting at x = 8.
			Vector2 headingBoxSize = new Vector2(windowSize.X * 0.98f, 25.0f);
			Vector2 boundingBoxPos = new Vector2((windowSize.X - headingBoxSize.X) * 0.5f, ImGui.GetCursorPosY());

			// Add red rectangle as background
			Vector4 redRect = new Vector4(0.4f, 0.0f, 0.0f, 1.0f);
			ImGui.GetWindowDrawList().AddRectFilled(
				boundingBoxPos,
				new Vector2(boundingBoxPos.X + headingBoxSize.X, boundingBoxPos.Y + headingBoxSize.Y),
				ImGui.GetColorU32(redRect)
			);
			string headingString = "! Failed to start eyetracking cameras. Is another app using it?";
			Vector2 textSize = ImGui.CalcTextSize(headingString);
			// Centers the message inside the box on both axes, using the measured text size.
			Vector2 headingPos = new Vector2(
				boundingBoxPos.X + (headingBoxSize.X - textSize.X) * 0.5f,
				boundingBoxPos.Y + (headingBoxSize.Y - textSize.Y) * 0.5f
			);

			ImGui.SetCursorScreenPos(headingPos);

			// Draw heading text
			ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(1.0f, 0.0f, 0.0f, 1.0f));
			ImGui.Text(headingString);
			ImGui.PopStyleColor();
		}
		else // Display Title
		{
			Vector2 headingTextSize = ImGui.CalcTextSize(headingText);
			// The text is measured at the current scale but drawn at 1.5. With windowScale 1.0, a
			// 200-wide heading counts as 300, so in an 800-wide window the cursor goes to x = 250.
			headingTextSize *= 1.5f;

			// Center the heading text
			ImGui.SetCursorPosX((windowSize.X - headingTextSize.X) * 0.5f);
			ImGui.SetWindowFontScale(1.5f);

			// Draw heading text
			ImGui.Text(headingText);

			ImGui.SetWindowFontScale(this.windowScale);
		}

		// Add more vertical space after heading
		ImGui.Spacing();
		ImGui.Spacing();

		// Add a separator line
		ImGui.Separator();

		// Add more vertical space after separator
		ImGui.Spacing();
		ImGui.Spacing();

		// Use the settings from the singleton instead of local synced variables
		bool cameraEnabled = etSettings.camera_enabled;
		// Row 1: Camera Enabled (compact)
		ImGui.SetWindowFontScale(checkboxScale);
		// The "##0" label hides the built-in label, so the box is drawn at checkboxScale while its
		// text is drawn separately at windowScale.
		if (ImGui.Checkbox("##0", ref cameraEnabled))
		{
			etSettings.camera_enabled = cameraEnabled;
			EyeTrackingPreferences.WriteSettingsFile();
			if (etSettings.camera_enabled)
			{
				EmitSignal(SignalName.EnableCamera);
			}
			else
			{
				EmitSignal(SignalName.DisableCamera);
			}
			GD.Print($"Camera enabled: {etSettings.camera_enabled}");
		}
		ImGui.SetWindowFontScale(this.windowScale);
		ImGui.SameLine();
		ImGui.SetCursorPosY(ImGui.GetCursorScreenPos().Y + 3);
		ImGui.Text("Camera Enabled");

		// Add more vertical space
		ImGui.Spacing();
		ImGui.Spacing();

		// Add a separator line
		ImGui.Separator();
		ImGui.Separator();

		// Add more vertical space after separator
		ImGui.Spacing();
		ImGui.Spacing();

		// Local submission settings section
		ImGui.Text("Submit to:");

		ImGui.Spacing();
		ImGui.Spacing();

		bool submitToVRChat = etSettings.submit_to_vrchat_osc;
		ImGui.SetWindowFontScale(checkboxScale);
		if (ImGui.Checkbox("##1", ref submitToVRChat))
		{
			etSettings.submit_to_vrchat_osc = submitToVRChat;
			EyeTrackingPreferences.WriteSettingsFile();
			GD.Print($"Submit to VRChat OSC: {etSettings.submit_to_vrchat_osc}");
		}
		ImGui.SetWindowFontScale(this.windowScale);
		ImGui.SameLine();
		ImGui.SetCursorPosY(ImGui.GetCursorScreenPos().Y + 3);
		ImGui.Text("VRChat OSC");

		bool submitToVRCFT = etSettings.submit_to_vrcft;
		// Unlike its neighbours, this checkbox keeps its own label and is drawn at windowScale.
		if (ImGui.Checkbox("VRCFT", ref submitToVRCFT))
		{
			etSettings.submit_to_vrcft = submitToVRCFT;
			EyeTrackingPreferences.WriteSettingsFile();
			GD.Print($"Submit to VRCFT: {etSettings.submit_to_vrcft}");
		}

		bool submitToViewer = etSettings.submit_to_viewer;
		ImGui.SetWindowFontScale(checkboxScale);
		if (ImGui.Checkbox("##2", ref submitToViewer))
		{
			etSettings.submit_to_viewer = submitToViewer;
			EyeTrackingPreferences.WriteSettingsFile();
			GD.Print($"Submit to Viewer: {etSettings.submit_to_viewer}");
		}
		ImGui.SetWindowFontScale(this.windowScale);
		ImGui.SameLine();
		ImGui.SetCursorPosY(ImGui.GetCursorScreenPos().Y + 3);
		ImGui.Text("Viewer");

		// Add more vertical space
		ImGui.Spacing();
		ImGui.Spacing();

		// Add a separator line
		ImGui.Separator();
		ImGui.Separator();

		// Add more vertical space after separator
		ImGui.Spacing();
		ImGui.Spacing();

		// Enrollment Options Heading
		ImGui.Text("Enrollment:");

		ImGui.Spacing();
		ImGui.Spacing();

		// Only enable enroll button if we have a valid user ID
		bool hasValidToken = !string.IsNullOrWhiteSpace(UserDataManager.Instance.UserId);

		if (!hasValidToken)
		{
			ImGui.BeginDisabled();
		}

		if (ImGui.Button("Perform Enrollment"))
		{
			ImGui.OpenPopup("Enroll Confirm");
		}

		if (!hasValidToken)
		{
			ImGui.EndDisabled();
			// Checks hover on the button just drawn; AllowWhenDisabled is needed because disabled
			// items are not hovered by default.
			if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
			{
				ImGui.SetTooltip("To enroll, you need a valid testing token.");
			}
		}

		// Passing this by ref gives the modal a close button; ImGui sets it false when the modal
		// is closed that way.
		bool enrollPopupOpen = true;
		// The ID must match the string passed to OpenPopup above, or the modal never appears.
		if (ImGui.BeginPopupModal("Enroll Confirm", ref enrollPopupOpen, ImGuiWindowFlags.AlwaysAutoResize))
		{
			ImGui.Text("Performing an enrollment will disrupt any active VR session. Your eyes must be in\nyour headset to begin eyetracking enrollment.");
			ImGui.Spacing();
			ImGui.Text("Click start when you are ready.");
			ImGui.Spacing();
			ImGui.Separator();

			if (ENABLE_POLICY_NOTICE)
			{
				ImGui.SetWindowFontScale(0.97f);
				ImGui.Text("Review the Beyond Eyetracking");
				ImGui.SameLine();
				ImGui.PushStyleColor(ImGuiCol.Text, new Vector4(0.2f, 0.6f, 1.0f, 1.0f));
				ImGui.Text("Data Privacy Agreement");
				ImGui.PopStyleColor();
				if (ImGui.IsItemClicked())
				{
					OpenLink(agreement_link);
				}
				ImGui.SetWindowFontScale(this.windowScale);
				ImGui.Separator();
			}

			ImGui.SetItemDefaultFocus();
			float windowWidth = ImGui.GetWindowSize().X;
			// For a 400-wide popup, (400 - 150) / 2 = 125 is where the button pair starts.
			float offsetX = (windowWidth - popup_totalWidth) * 0.5f;
			ImGui.SetCursorPosX(offsetX);

			if (ImGui.Button("Cancel", new Vector2(popup_buttonWidth, 0)))
			{
				ImGui.CloseCurrentPopup();
			}

			ImGui.SameLine();

			if (ImGui.Button("Start", new Vector2(popup_buttonWidth, 0)))
			{
				GD.Print("Launching BeyondETEnroll...");

				// The relative path is resolved against the process's current directory. If the
				// file is absent, this is treated as an editor run and the scene changes instead.
				if (System.IO.File.Exists("BeyondETEnroll.exe") == false)
				{
					GD.Print("Running in editor - changing to enroll scene");
					GetTree().ChangeSceneToFile("scenes/enroll.tscn");
				}
				else
				{
					// Cameras are released first, and this thread then waits one second before the
					// enroll process is started.
					EmitSignal(SignalName.DisableCamera);
					Thread.Sleep(1000);

					GD.Print("Running as executable - launching BeyondETEnroll");
					// Null ID or token becomes an empty argument. The working directory is the
					// folder of the running executable, not the current directory.
					var startInfo = new ProcessStartInfo
					{
						FileName = "BeyondETEnroll.exe",
						ArgumentList = { "--user-id", UserDataManager.Instance.UserId ?? "", "--token", UserDataManager.Instance.TestingToken ?? "", "--enroll", "1" },
						UseShellExecute = true,
						CreateNoWindow = false,
						WorkingDirectory = System.IO.Path.GetDirectoryName(OS.GetExecutablePath())
					};
					try
					{
						Process.Start(startInfo);
						GD.Print("BeyondETEnroll launched successfully");
					}
					catch (System.Exception e)
					{
						GD.PrintErr("Failed to launch BeyondETEnroll: " + e.Message);
					}
				}

				// The popup closes whether or not the launch succeeded.
				ImGui.CloseCurrentPopup();
			}
			ImGui.EndPopup();
		}

		ImGui.Spacing();

		ImGui.BeginGroup();
		// Testing Token with Paste button
		var testToken = UserDataManager.Instance.TestingToken;

		ImGui.Text("Test Token:");
		ImGui.SameLine();
		if (ImGui.InputText("##TestingToken", ref testToken, 256))
		{
			UserDataManager.Instance.TestingToken = testToken;
			GD.Print("Testing token updated");
		}

		ImGui.SameLine();

		if (ImGui.Button("Paste"))
		{
			string clipboardText = DisplayServer.ClipboardGet();
			// An empty clipboard leaves the current token unchanged.
			if (!string.IsNullOrEmpty(clipboardText))
			{
				UserDataManager.Instance.TestingToken = clipboardText;
				GD.Print("Token pasted from clipboard");
			}
		}
		ImGui.EndGroup();

		ImGui.Text("User ID:");
		ImGui.SameLine();
		ImGui.Text(UserDataManager.Instance.UserId);

		ImGui.Spacing();
		ImGui.Spacing();

		// Add a separator line
		ImGui.Separator();
		ImGui.Separator();

		// Add more vertical space after separator
		ImGui.Spacing();
		ImGui.Spacing();

		DisplayCapturesTable();
	}

	/// <summary>
	/// Splits on '/' only. It takes the first 19-character segment containing both '-' and '_' and
	/// appends the next segment without ".model". For example, "m/aaaa-bb-cc_dd-ee-ff/eye.model"
	/// becomes "aaaa-bb-cc_dd-ee-ff/eye".
	/// </summary>
	private string FormatModelDisplayName(string modelPath)
	{
		// Find the date/time folder (19 characters: YYYY-MM-DD_HH-MM-SS)
		string datePartString = "";

		string[] parts = modelPath.Split('/');
		for (int i = 0; i < parts.Length; i++)
		{
			// Check if this part matches our date pattern (19 chars with dashes and underscore)
			if (parts[i].Length == 19 && parts[i].Contains('-') && parts[i].Contains('_'))
			{
				// This is our date folder - use it for display
				datePartString = parts[i];

				// If there's a file after it, append that too
				if (i + 1 < parts.Length)
				{
					string modelFile = parts[i + 1];
					if (modelFile.EndsWith(".model", StringComparison.OrdinalIgnoreCase))
					{
						// 6 is the length of ".model".
						modelFile = modelFile.Substring(0, modelFile.Length - 6); // Remove .model extension
					}
					datePartString += "/" + modelFile;
				}
				break;
			}
		}

		// If we didn't find a date folder, fall back to the filename
		if (string.IsNullOrEmpty(datePartString))
		{
			// Split always returns at least one element, so the last segment exists. For example,
			// "x/eye.model" gives "eye".
			string fileName = parts[parts.Length - 1];
			if (fileName.EndsWith(".model", StringComparison.OrdinalIgnoreCase))
			{
				fileName = fileName.Substring(0, fileName.Length - 6); // Remove .model extension
			}
			datePartString = fileName;
		}

		return datePartString;
	}

	private void DisplayCapturesTable()
	{
		ImGui.Text($"Available Models ({model_names.Count}):");
		ImGui.Spacing();
		ImGui.Spacing();

		ImGui.SetWindowFontScale(modelUIScale);

		bool hasModels = model_names.Count > 0;

		// Dim dropdown if no models are available
		if (!hasModels)
		{
			// Halves alpha. This push is matched by the pop below under the same hasModels value,
			// which is computed once per call.
			ImGui.PushStyleVar(ImGuiStyleVar.Alpha, ImGui.GetStyle().Alpha * 0.5f);
		}

		string comboText = hasModels ? (selectedModelIndex >= 0 ? FormatModelDisplayName(model_names[selectedModelIndex]) : "None Selected") : "None Available";

		if (ImGui.BeginCombo("##ModelSelectCombo", comboText))
		{
			// Only try to list models if we have some
			if (hasModels)
			{
				int modelIndex = 0;
				while (modelIndex < model_names.Count)
				{
					if (modelIndex >= model_names.Count)
					{
						break;
					}

					string model = model_names[modelIndex];
					string extension = ".model";

					// Entries without the ".model" extension are skipped, but the index still
					// advances, so modelIndex stays aligned with model_names and
					// selectedModelIndex.
					if (!model.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
					{
						modelIndex++;
						continue;
					}

					string displayModel = FormatModelDisplayName(model);

					bool isSelected = modelIndex == selectedModelIndex;
					// The "##model" suffix keeps item IDs unique when two paths format to the same
					// display name.
					if (ImGui.Selectable($"{displayModel}##model{modelIndex}", isSelected))
					{
						// Paths containing "(" are listed but cannot be selected.
						if (!model.Contains("("))
						{
							SelectModel(modelIndex);
							// Saving the path lets OnUserTrainedModelsChanged restore this choice
							// when the list is replaced.
							etSettings.selected_model = model;
							EyeTrackingPreferences.WriteSettingsFile();
						}
					}

					if (isSelected)
					{
						ImGui.SetItemDefaultFocus();
					}

					modelIndex++;
				}
			}

			ImGui.EndCombo();
		}

		if (!hasModels)
		{
			ImGui.PopStyleVar();

			// Add tooltip when hovering over disabled dropdown
			if (ImGui.IsItemHovered())
			{
				string tooltipText = !string.IsNullOrEmpty(UserDataManager.Instance.UserId)
						? "No models available. Perform enrollment to receive any."
						: "Set a valid test token to receive your models.";
				ImGui.SetTooltip(tooltipText);
			}
		}

		ImGui.SetWindowFontScale(this.windowScale);
	}
}
