using Godot;
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Individual profiling result
/// </summary>
public class ProfileResult
{
    public string Name { get; set; }
    public long Start { get; set; }
    public long End { get; set; }

    public ProfileResult(string name, long start, long end)
    {
        Name = name;
        Start = start;
        End = end;
    }
}

/// <summary>
/// Named instrumentation session
/// </summary>
public class InstrumentationSession
{
    public string Name { get; }

    public InstrumentationSession(string name)
    {
        Name = name;
    }
}

/// <summary>
/// Main profiling class
/// </summary>
public static class Profiling
{
    /// <summary>
    /// Profile a code scope through C#'s using directive
    /// </summary>
    /// <param name="name">The name of the profiled function or scope</param>
    /// <returns>IDisposable profiling scope</returns>
    public static IDisposable ProfileScope(string name)
    {
        return new InstrumentationTimer(name);
    }
    
    public static bool Enabled { get; set; } = true;
}

public static class ProfilingExtensions
{
    public static T ProfileFunction<T>(this Func<T> func, string name)
    {
        using (Profiling.ProfileScope(name))
        {
            return func();
        }
    }
    
    public static void ProfileAction(this Action action, string name)
    {
        using (Profiling.ProfileScope(name))
        {
            action();
        }
    }
}
