// Stand-in for Godot's engine singletons: output, time, paths, command line, display, frame rate, and a
// simulated OpenXR headset.
using System;
using System.Diagnostics;
using System.IO;

namespace Godot
{
    public static class GD
    {
        public static void Print(string what) => Console.WriteLine(what);
        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
        public static void PrintErr(string what) => Console.Error.WriteLine(what);
        public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    }

    public static class ProjectSettings
    {
        // res:// is the project folder, the working directory the host starts in.
        private static readonly string ResourcePath = Directory.GetCurrentDirectory();

        internal static string UserDataPath => Path.Combine(
            Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data ? data
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share"),
            "godot/app_userdata/Beyond Eyetracking");

        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("res://"))
                return Path.Combine(ResourcePath, path[6..]);
            if (path.StartsWith("user://"))
                return Path.Combine(UserDataPath, path[7..]);
            return path;
        }
    }

    public static class OS
    {
        internal static string[] CmdlineArgs = [];
        public static string GetExecutablePath() => Environment.ProcessPath;
        public static string[] GetCmdlineArgs() => CmdlineArgs;
    }

    public static class DisplayServer
    {
        public enum VSyncMode : long { Disabled, Enabled, Adaptive, Mailbox }

        private static string _clipboard = "";
        internal static VSyncMode Vsync = VSyncMode.Enabled;
        internal static bool Focused = true;

        public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
        public static string ClipboardGet() => _clipboard;
        public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => Vsync = vsyncMode;
        public static bool WindowIsFocused(int windowId = 0) => Focused;
    }

    public static class Engine
    {
        public static int MaxFps { get; set; }
    }

    public static class XRServer
    {
        private static readonly XRInterface OpenXR = new();
        public static XRInterface FindInterface(string name) => name == "OpenXR" ? OpenXR : null;
    }

    // A simulated headset: per-eye asymmetric frusta (outer half-angle wider than inner) and eyes 64 mm apart.
    public class XRInterface : GodotObject
    {
        private const float TanOuter = 1.2f, TanInner = 1.0f, TanUp = 1.1f, TanDown = 1.1f, HalfIpd = 0.032f;
        private bool _initialized;

        public bool Initialize() => _initialized = true;
        public bool IsInitialized() => _initialized;
        public Vector2 GetRenderTargetSize() => new(2016, 2240);

        public Projection GetProjectionForView(uint view, double aspect, double zNear, double zFar)
        {
            float n = (float)zNear, f = (float)zFar;
            float left = -(view == 0 ? TanOuter : TanInner) * n, right = (view == 0 ? TanInner : TanOuter) * n;
            float top = TanUp * n, bottom = -TanDown * n;
            return new Projection(
                new Vector4(2 * n / (right - left), 0, 0, 0),
                new Vector4(0, 2 * n / (top - bottom), 0, 0),
                new Vector4((right + left) / (right - left), (top + bottom) / (top - bottom), -(f + n) / (f - n), -1),
                new Vector4(0, 0, -2 * f * n / (f - n), 0));
        }

        public Transform3D GetTransformForView(uint view, Transform3D camTransform) =>
            camTransform * new Transform3D(Basis.Identity, new Vector3(view == 0 ? -HalfIpd : HalfIpd, 0, 0));
    }
}

namespace Godot.Collections
{
    public sealed class Array<T> : System.Collections.ObjectModel.Collection<T>
    {
        public Array() { }
        public Array(System.Collections.Generic.IEnumerable<T> collection) : base(new System.Collections.Generic.List<T>(collection)) { }
        public static implicit operator Variant(Array<T> from) => Variant.CreateFrom(from);
    }
}
