// Stand-in for GodotSharp's interop layer: the part that the code written by Godot.SourceGenerators
// names. Variants hold managed objects here instead of native engine values.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Godot.NativeInterop;

namespace Godot.NativeInterop
{
    public enum godot_bool : byte { False, True }

    public struct godot_string_name { internal string Name; }

    public struct godot_variant { internal object Value; }

    public readonly struct NativeVariantPtrArgs
    {
        private readonly godot_variant[] _args;
        internal NativeVariantPtrArgs(godot_variant[] args) => _args = args;
        public int Count => _args.Length;
        public ref godot_variant this[int index] => ref _args[index];
    }

    public static class VariantUtils
    {
        public static T ConvertTo<T>(in godot_variant variant) => Variant.Convert<T>(variant.Value);
        public static godot_variant CreateFrom<T>(in T from) => new() { Value = from };
        public static Collections.Array<T> ConvertToArray<T>(in godot_variant variant) => (Collections.Array<T>)variant.Value;
        public static godot_variant CreateFromArray<T>(Collections.Array<T> from) => new() { Value = from };
    }

    public class GodotDllImportResolver
    {
        public GodotDllImportResolver(IntPtr internalHandle) { }
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => IntPtr.Zero;
    }

    public static class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }

    public static class GodotSharpDirs
    {
        public static string DataEditorToolsDir => AppContext.BaseDirectory;
    }
}

namespace Godot.Bridge
{
    public struct PropertyInfo
    {
        public PropertyInfo(Variant.Type type, StringName name, PropertyHint hint, string hintString, PropertyUsageFlags usage, bool exported) { }
    }

    public struct MethodInfo
    {
        public MethodInfo(StringName name, PropertyInfo returnVal, MethodFlags flags, List<PropertyInfo> arguments, List<Variant> defaultArguments) { }
    }

    public sealed class GodotSerializationInfo
    {
        private readonly Dictionary<string, object> _data = new();
        public void AddProperty(StringName name, Variant value) => _data[name] = value;
        public void AddSignalEventDelegate(StringName name, Delegate eventDelegate) => _data[name] = eventDelegate;
        public bool TryGetProperty(StringName name, out Variant value)
        {
            bool found = _data.TryGetValue(name, out var stored);
            value = found ? (Variant)stored : default;
            return found;
        }
        public bool TryGetSignalEventDelegate<T>(StringName name, out T value) where T : Delegate
        {
            value = _data.GetValueOrDefault(name) as T;
            return value != null;
        }
    }

    public struct ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks) { }
    }

    public static class ScriptManagerBridge
    {
        // Script classes of the game assembly by class name, as the engine registers them.
        internal static readonly Dictionary<string, Type> Scripts = new();

        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            foreach (var type in assembly.GetCustomAttribute<AssemblyHasScriptsAttribute>()?.ScriptTypes ?? Type.EmptyTypes)
                Scripts[type.Name] = type;
        }
    }
}

namespace Godot
{
    public enum Error : long { Ok }
    public enum PropertyHint : long { None }
    [Flags] public enum PropertyUsageFlags : long { None }
    [Flags] public enum MethodFlags : long { Normal = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptPathAttribute(string path) : Attribute { public string Path { get; } = path; }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AssemblyHasScriptsAttribute(Type[] scriptTypes) : Attribute { public Type[] ScriptTypes { get; } = scriptTypes; }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") : Attribute { }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalClassAttribute : Attribute { }

    public sealed class StringName
    {
        private readonly string _name;
        public StringName(string name) => _name = name ?? "";
        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from?._name;
        public static bool operator ==(StringName left, StringName right) => left?._name == right?._name;
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        public static bool operator ==(in godot_string_name left, StringName right) => left.Name == right?._name;
        public static bool operator !=(in godot_string_name left, StringName right) => !(left == right);
        public override bool Equals(object obj) => obj is StringName other && other._name == _name;
        public override int GetHashCode() => _name.GetHashCode();
        public override string ToString() => _name;
        internal godot_string_name NativeValue => new() { Name = _name };
    }

    public sealed class NodePath(string path)
    {
        public static implicit operator NodePath(string from) => new(from);
        public override string ToString() => path;
    }

    public struct Variant
    {
        public enum Type : long { Nil }

        internal object Obj;

        public static Variant From<T>(in T from) => new() { Obj = from };
        public static Variant CreateFrom<T>(Collections.Array<T> from) => new() { Obj = from };
        public T As<T>() => Convert<T>(Obj);
        public Collections.Array<T> AsGodotArray<T>() => (Collections.Array<T>)Obj;

        public static implicit operator Variant(bool from) => From(from);
        public static implicit operator Variant(int from) => From(from);
        public static implicit operator Variant(long from) => From(from);
        public static implicit operator Variant(float from) => From(from);
        public static implicit operator Variant(double from) => From(from);
        public static implicit operator Variant(string from) => From(from);
        public static implicit operator Variant(StringName from) => From(from);
        public static implicit operator Variant(GodotObject from) => From(from);

        internal static T Convert<T>(object value) => value switch
        {
            T same => same,
            null => default,
            _ when typeof(T) == typeof(string) => (T)(object)value.ToString(),
            _ => (T)System.Convert.ChangeType(value, typeof(T)),
        };
    }
}
