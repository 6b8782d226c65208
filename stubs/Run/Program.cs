// The host's part of the Godot engine (the engine and the imgui-godot addon can't be had here): calls the game
// assembly's entry, builds the first scene as the editor's scene files would, and runs frames until quit.
// The terminal is the window: the UI's text (ImGui's log) is printed whenever it changes, typed lines are input.
// Each frame the Bigeye camera's stand-in (BigeyeCamera.cs) may hand a camera over.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;
using ImGuiNET;

public static class Host
{
    public const string MainScene = "res://main.tscn";
    public const string EnrollScene = "scenes/enroll.tscn";

    private static bool _gameLoaded;

    public static int Main(string[] args)
    {
        if (Environment.GetEnvironmentVariable("BIGEYE_FRAMES") is { Length: > 0 } frames)
            Environment.SetEnvironmentVariable("BIGEYE_FRAMES", Path.GetFullPath(frames));
        Directory.SetCurrentDirectory(ProjectDir());
        // Like the engine, end the process with the main loop, whatever threads the scripts leave running
        Environment.Exit(Run(args, Console.In));
        return 0;
    }

    // src/, the Godot project folder, found above the host's own folder.
    public static string ProjectDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src/BeyondEyetracking.csproj")))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, "src");
    }

    // Runs the project as Godot would: `args` as the command line (a scene path picks the first scene),
    // `input` as the typed lines; returns when the tree quits or the input ends.
    public static int Run(string[] args, TextReader input)
    {
        string scene = args.FirstOrDefault(arg => arg.EndsWith(".tscn")) ?? MainScene;
        OS.CmdlineArgs = args.Where(arg => arg != scene).ToArray();
        LoadGame();
        SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (input.ReadLine() is { } line)
                lines.Add(line);
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        var window = new ImGuiTerminal();
        var tree = new SceneTree(LoadScene);
        tree.Start(scene);
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!tree.Quitting)
        {
            double frameStart = clock.Elapsed.TotalSeconds;
            if (lines.TryTake(out var line))
                Type(line, tree, window);
            window.NewFrame(frameStart - last);
            tree.Iteration(frameStart - last);
            BigeyeCamera.HandOver(tree.Root);
            window.EndFrame();
            last = frameStart;
            // A MaxFps of 0 caps this loop at 60 frames a second. In Godot, 0 leaves the frame
            // rate uncapped.
            double frameTime = 1.0 / (Engine.MaxFps > 0 ? Engine.MaxFps : 60);
            Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, frameStart + frameTime - clock.Elapsed.TotalSeconds)));
        }
        tree.Finish();
        window.Dispose();
        // This is always 0, whatever code was given to Quit.
        return 0;
    }

    // The engine's call into the game assembly (godotsharp_game_main_init), made once per process.
    private static unsafe void LoadGame()
    {
        if (_gameLoaded)
            return;
        var entry = typeof(Host).Assembly.GetType("GodotPlugins.Game.Main")
            .GetMethod("InitializeFromGameProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)entry.MethodHandle.GetFunctionPointer();
        if (init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) != godot_bool.True)
            throw new InvalidOperationException("The game assembly failed to initialize.");
        _gameLoaded = true;
    }

    private static Node Script(string className, string name)
    {
        var node = (Node)Activator.CreateInstance(ScriptManagerBridge.Scripts[className]);
        node.Name = name;
        return node;
    }

    // The scenes' node trees: Main with UI and GazeEstimation; the enroll scene with its exported references.
    private static Node LoadScene(string path)
    {
        if (!path.EndsWith(EnrollScene))
        {
            var main = Script("Main", "Main");
            main.AddChild(Script("Ui", "UI"));
            main.AddChild(Script("GazeEstimation", "GazeEstimation"));
            return main;
        }
        var acquisition = Script("TestAcquisition", "TestAcquisition");
        var camera = new Camera3D { Name = "VrCamera" };
        var origin = new XROrigin3D { Name = "XrOrigin" };
        var target = new Node3D { Name = "Target", Position = new Vector3(0.2f, 0.1f, -1.5f) };
        foreach (var node in new Node[] { camera, origin, target })
        {
            acquisition.AddChild(node);
            acquisition.Set(node.Name, node);
        }
        return acquisition;
    }

    private static void Type(string line, SceneTree tree, ImGuiTerminal window)
    {
        var (command, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..]) : (line.Trim(), "");
        switch (command)
        {
            case "": AcceptDialog.Open?.Confirm(); break;
            case "quit": tree.Quit(); break;
            case "key" when Enum.TryParse<ImGuiKey>(rest, true, out var key): window.Press(key); break;
            case "text": window.Text(rest); break;
            case "clip": DisplayServer.ClipboardSet(rest); break;
            case "start" or "pause" or "resume" or "stop" when tree.CurrentScene.Name == "TestAcquisition":
                tree.CurrentScene.Call($"Wrap_{char.ToUpper(command[0])}{command[1..]}Recording");
                break;
            default: Console.Error.WriteLine($"Unknown input: {line}"); break;
        }
    }
}

// ImGui without a renderer: the context, font atlas and frame calls the imgui-godot addon would make.
internal sealed unsafe class ImGuiTerminal : IDisposable
{
    private delegate void SetClipboardText(IntPtr userData, IntPtr text);
    private delegate IntPtr GetClipboardText(IntPtr userData);

    private readonly SetClipboardText _setClipboard;
    private readonly GetClipboardText _getClipboard;
    private IntPtr _clipboard;
    private bool _capturing;
    private string _log = "", _shown = "";
    private ImGuiKey? _pressed, _released;

    public ImGuiTerminal()
    {
        ImGui.CreateContext();
        var io = ImGui.GetIO();
        io.NativePtr->IniFilename = null;
        io.Fonts.AddFontDefault();
        io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out _, out _);
        io.Fonts.SetTexID(1);
        // The display size is fixed. The imgui-godot addon takes the viewport's size.
        io.DisplaySize = new System.Numerics.Vector2(900, 1000);
        io.ConfigFlags |= ImGuiConfigFlags.NavEnableKeyboard;
        // ImGui's clipboard is the display server's. During a frame it gets only the log: ImGui ends logging
        // at the End of the first window, and typed lines can't make a copy shortcut.
        _setClipboard = (_, text) =>
        {
            string value = Marshal.PtrToStringUTF8(text);
            if (_capturing) _log = value;
            else DisplayServer.ClipboardSet(value);
        };
        _getClipboard = _ =>
        {
            Marshal.FreeCoTaskMem(_clipboard);
            return _clipboard = Marshal.StringToCoTaskMemUTF8(DisplayServer.ClipboardGet());
        };
        io.SetClipboardTextFn = Marshal.GetFunctionPointerForDelegate(_setClipboard);
        io.GetClipboardTextFn = Marshal.GetFunctionPointerForDelegate(_getClipboard);
    }

    public void Press(ImGuiKey key) => _pressed = key;

    public void Text(string text) => ImGui.GetIO().AddInputCharactersUTF8(text);

    public void NewFrame(double delta)
    {
        var io = ImGui.GetIO();
        // The floor keeps DeltaTime above zero, as ImGui requires.
        io.DeltaTime = (float)Math.Max(delta, 0.001);
        if (_released is { } up)
            io.AddKeyEvent(up, false);
        if (_pressed is { } down)
            io.AddKeyEvent(down, true);
        (_released, _pressed) = (_pressed, null);
        ImGui.NewFrame();
        _log = "";
        _capturing = true;
        ImGui.LogToClipboard();
    }

    public void EndFrame()
    {
        ImGui.LogFinish();
        _capturing = false;
        ImGui.Render();
        if (_log.TrimEnd() == _shown)
            return;
        _shown = _log.TrimEnd();
        Console.WriteLine($"=== UI ===\n{_shown}\n==========");
    }

    public void Dispose()
    {
        ImGui.DestroyContext();
        Marshal.FreeCoTaskMem(_clipboard);
    }
}
