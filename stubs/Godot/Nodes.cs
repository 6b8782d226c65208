// Stand-in for Godot's object model, node tree and main loop: signals, deferred calls, _EnterTree / _Ready /
// _Process / _ExitTree, scene changes and quitting, as the engine runs them on its main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Godot.Bridge;
using Godot.NativeInterop;

namespace Godot
{
    public class GodotObject : IDisposable
    {
        public class MethodName { }
        public class PropertyName { }
        public class SignalName { }

        private readonly Dictionary<string, List<Callable>> _connections = new();

        /// <summary>
        /// Flags are ignored and the same callable can be added twice, so it runs twice per emit.
        /// Godot refuses a duplicate connection with an error and honours flags such as one-shot or
        /// deferred.
        /// </summary>
        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            lock (_connections)
            {
                if (!_connections.TryGetValue(signal, out var callables))
                    _connections[signal] = callables = new List<Callable>();
                callables.Add(callable);
            }
            return Error.Ok;
        }

        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            RaiseGodotClassSignalCallbacks(signal.NativeValue, ToNative(args));
            Callable[] callables;
            lock (_connections)
                callables = _connections.GetValueOrDefault(signal)?.ToArray() ?? [];
            foreach (var callable in callables)
                callable.Target.Call(callable.Method, args);
            return Error.Ok;
        }

        public Variant Call(StringName method, params Variant[] args)
        {
            if (method == "emit_signal")
            {
                EmitSignal(args[0].As<string>(), args[1..]);
                return default;
            }
            if (!InvokeGodotClassMethod(method.NativeValue, ToNative(args), out var ret))
                GD.PrintErr($"Method '{method}' not found on {GetType().Name}");
            return new Variant { Obj = ret.Value };
        }

        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            SceneTree.Deferred.Enqueue(() => Call(method, args));
            return default;
        }

        public void Set(StringName property, Variant value) =>
            SetGodotClassPropertyValue(property.NativeValue, new godot_variant { Value = value.Obj });

        private static NativeVariantPtrArgs ToNative(Variant[] args) =>
            new(args.Select(arg => new godot_variant { Value = arg.Obj }).ToArray());

        protected virtual bool InvokeGodotClassMethod(in godot_string_name method, NativeVariantPtrArgs args, out godot_variant ret)
        {
            ret = default;
            return false;
        }
        protected virtual bool HasGodotClassMethod(in godot_string_name method) => false;
        protected virtual bool HasGodotClassSignal(in godot_string_name signal) => false;
        protected virtual bool SetGodotClassPropertyValue(in godot_string_name name, in godot_variant value) => false;
        protected virtual bool GetGodotClassPropertyValue(in godot_string_name name, out godot_variant value)
        {
            value = default;
            return false;
        }
        protected virtual void RaiseGodotClassSignalCallbacks(in godot_string_name signal, NativeVariantPtrArgs args) { }
        protected virtual void SaveGodotObjectData(GodotSerializationInfo info) { }
        protected virtual void RestoreGodotObjectData(GodotSerializationInfo info) { }

        public void Dispose() { }
    }

    public readonly struct Callable(GodotObject target, StringName method)
    {
        public GodotObject Target { get; } = target;
        public StringName Method { get; } = method;
    }

    public class Node : GodotObject
    {
        public new class MethodName : GodotObject.MethodName { }
        public new class PropertyName : GodotObject.PropertyName { }
        public new class SignalName : GodotObject.SignalName { }
        public enum InternalMode : long { Disabled, Front, Back }

        private readonly List<Node> _children = new();
        private Node _parent;
        private SceneTree _tree;
        private bool _readyNotified;
        private bool _readyFirst = true;
        private StringName _name;

        public StringName Name { get => _name ?? GetType().Name; set => _name = value; }

        public virtual void _EnterTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _ExitTree() { }

        /// <summary>
        /// The node is never taken from an earlier parent's list, and sibling names are not made
        /// unique. Godot rejects a child that already has a parent and renames clashing siblings.
        /// </summary>
        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            node._parent = this;
            _children.Add(node);
            if (_tree == null)
                return;
            node.EnterTree(_tree);
            if (_readyNotified)
                node.PropagateReady();
        }

        public Node GetParent() => _parent;
        internal IReadOnlyList<Node> Children => _children;
        public SceneTree GetTree() => _tree;
        public Viewport GetViewport() => _tree?.Root;
        public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

        /// <summary>
        /// Only plain child names are walked. Godot also resolves "..", "." and absolute paths.
        /// </summary>
        public Node GetNode(NodePath path)
        {
            Node node = this;
            foreach (var name in path.ToString().Split('/'))
                node = node?._children.FirstOrDefault(child => child.Name == name);
            if (node == null)
                GD.PrintErr($"Node not found: \"{path}\" (relative to \"{Name}\").");
            return node;
        }

        internal void EnterTree(SceneTree tree)
        {
            _tree = tree;
            SceneTree.Guard(_EnterTree);
            foreach (var child in _children.ToArray())
                child.EnterTree(tree);
        }

        internal void PropagateReady()
        {
            _readyNotified = true;
            foreach (var child in _children.ToArray())
                child.PropagateReady();
            if (_readyFirst)
            {
                _readyFirst = false;
                SceneTree.Guard(_Ready);
            }
        }

        internal void PropagateProcess(double delta)
        {
            SceneTree.Guard(() => _Process(delta));
            foreach (var child in _children.ToArray())
                child.PropagateProcess(delta);
        }

        internal void Leave()
        {
            foreach (var child in _children.AsEnumerable().Reverse().ToArray())
                child.Leave();
            SceneTree.Guard(_ExitTree);
            _tree = null;
        }

        internal void RemoveChild(Node node)
        {
            node.Leave();
            _children.Remove(node);
            node._parent = null;
        }
    }

    public class Node3D : Node
    {
        public new class MethodName : Node.MethodName { }
        public new class PropertyName : Node.PropertyName { }
        public new class SignalName : Node.SignalName { }

        public Transform3D Transform { get; set; } = Transform3D.Identity;
        public Vector3 Position { get => Transform.Origin; set => Transform = new Transform3D(Transform.Basis, value); }
        private Transform3D ParentTransform => GetParent() is Node3D parent ? parent.GlobalTransform : Transform3D.Identity;

        public Transform3D GlobalTransform
        {
            get => ParentTransform * Transform;
            set => Transform = ParentTransform.Inverse() * value;
        }

        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set => GlobalTransform = new Transform3D(GlobalTransform.Basis, value);
        }
    }

    public class Camera3D : Node3D
    {
        public new class MethodName : Node3D.MethodName { }
        public new class PropertyName : Node3D.PropertyName { }
        public new class SignalName : Node3D.SignalName { }

        public float Near { get; set; } = 0.05f;
        public float Far { get; set; } = 4000f;
    }

    public class XROrigin3D : Node3D
    {
        public new class MethodName : Node3D.MethodName { }
        public new class PropertyName : Node3D.PropertyName { }
        public new class SignalName : Node3D.SignalName { }
    }

    public class Viewport : Node
    {
        public new class MethodName : Node.MethodName { }
        public new class PropertyName : Node.PropertyName { }
        public new class SignalName : Node.SignalName { }
    }

    public class Window : Viewport
    {
        public new class MethodName : Viewport.MethodName { }
        public new class PropertyName : Viewport.PropertyName { }
        public new class SignalName : Viewport.SignalName { }

        public string Title { get; set; } = "";
        public bool Exclusive { get; set; }

        /// <summary>
        /// The empty body shows nothing. In Godot this makes the window visible.
        /// </summary>
        public virtual void PopupCentered(Vector2I? minsize = null) { }
    }

    // The terminal shows the dialog; an empty line typed confirms it.
    public class AcceptDialog : Window
    {
        public new class MethodName : Window.MethodName { }
        public new class PropertyName : Window.PropertyName { }
        public new class SignalName : Window.SignalName { }

        internal static AcceptDialog Open;

        public string DialogText { get; set; } = "";

        public override void PopupCentered(Vector2I? minsize = null)
        {
            Open = this;
            Console.WriteLine($"[{Title}] {DialogText}\n(press Enter to confirm)");
        }

        internal void Confirm()
        {
            Open = null;
            EmitSignal("confirmed");
        }
    }

    public class SceneTree : GodotObject
    {
        // Deferred calls and posted continuations, run on the main loop.
        internal static readonly ConcurrentQueue<Action> Deferred = new();

        private readonly Func<string, Node> _loadScene;
        private string _nextScene;

        internal SceneTree(Func<string, Node> loadScene) => _loadScene = loadScene;

        public Window Root { get; } = new Window { Name = "root" };
        public Node CurrentScene { get; private set; }
        internal bool Quitting { get; private set; }

        /// <summary>
        /// The exit code is dropped. Godot ends the process with it.
        /// </summary>
        public void Quit(int exitCode = -1) => Quitting = true;

        /// <summary>
        /// This always returns Ok, even for a path that cannot be loaded. Godot returns an error
        /// code for that.
        /// </summary>
        public Error ChangeSceneToFile(string path)
        {
            _nextScene = path;
            return Error.Ok;
        }

        internal void Start(string scenePath)
        {
            Root.EnterTree(this);
            Root.PropagateReady();
            ChangeSceneToFile(scenePath);
            SwitchScene();
        }

        // One frame: deferred calls, scene change, then _Process on every node.
        internal void Iteration(double delta)
        {
            while (Deferred.TryDequeue(out var action))
                Guard(action);
            SwitchScene();
            Root.PropagateProcess(delta);
        }

        internal void Finish()
        {
            while (Deferred.TryDequeue(out var action))
                Guard(action);
            Root.Leave();
        }

        // Like the engine, a script's unhandled exception is printed and the main loop goes on.
        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                GD.PrintErr($"Unhandled exception: {e}");
            }
        }

        private void SwitchScene()
        {
            if (_nextScene == null)
                return;
            if (CurrentScene != null)
                Root.RemoveChild(CurrentScene);
            CurrentScene = _loadScene(_nextScene);
            _nextScene = null;
            Root.AddChild(CurrentScene);
        }
    }

    public sealed class GodotSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => SceneTree.Deferred.Enqueue(() => d(state));
    }
}
