/*
 * Records timed code scopes as complete ("X") events in a Chrome trace JSON file. An
 * InstrumentationTimer reads microseconds from a shared stopwatch when it is created and again at
 * Stop or Dispose, then passes a ProfileResult to the single Instrumentor instance. The
 * Instrumentor appends each result, under a lock, to the stream of the open session. BeginSession
 * must be called first: results that arrive with no open session are dropped, and EndSession
 * closes the JSON. ProfilingExtensions wrap a delegate call in a profiling scope.
 */
using Godot;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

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
/// Writes the profiling results of a session to a Chrome trace file (chrome://tracing)
/// </summary>
public class Instrumentor
{
    private static readonly Instrumentor _instance = new Instrumentor();
    private readonly object _lock = new object();
    private InstrumentationSession _currentSession;
    private StreamWriter _outputStream;
    private int _profileCount;

    public static Instrumentor Get()
    {
        return _instance;
    }

    public void BeginSession(string name, string filepath = "results.json")
    {
        lock (_lock)
        {
            // Any session that is still open is closed first, so its file ends as valid JSON
            // before the new one starts.
            InternalEndSession();
            _outputStream = new StreamWriter(filepath);
            _currentSession = new InstrumentationSession(name);
            _profileCount = 0;
            _outputStream.Write("{\"otherData\": {},\"traceEvents\":[");
            _outputStream.Flush();
        }
    }

    public void EndSession()
    {
        lock (_lock)
        {
            InternalEndSession();
        }
    }

    public void WriteProfile(ProfileResult result, int threadId)
    {
        lock (_lock)
        {
            if (_currentSession == null)
            {
                return;
            }

            // The post-increment tests the old count, so a comma is written before every event
            // except the first.
            if (_profileCount++ > 0)
            {
                _outputStream.Write(",");
            }
            // Doubled braces produce literal braces; dur is End minus Start in microseconds, and
            // serializing the name escapes any quotes or backslashes in it.
            _outputStream.Write($"{{\"cat\":\"function\",\"dur\":{result.End - result.Start},\"name\":{JsonSerializer.Serialize(result.Name)},\"ph\":\"X\",\"pid\":0,\"tid\":{threadId},\"ts\":{result.Start}}}");
            _outputStream.Flush();
        }
    }

    private void InternalEndSession()
    {
        if (_currentSession == null)
        {
            return;
        }

        // Closes the events array and the outer object that BeginSession opened.
        _outputStream.Write("]}");
        _outputStream.Dispose();
        _outputStream = null;
        _currentSession = null;
    }
}

/// <summary>
/// Times a scope from its creation until it is disposed, then writes it to the current session
/// </summary>
public class InstrumentationTimer : IDisposable
{
    /// <summary>
    /// All timers share this one stopwatch, so every timestamp is measured from the same origin.
    /// </summary>
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly string _name;
    private readonly long _start;
    private bool _stopped;

    public InstrumentationTimer(string name)
    {
        _name = name;
        _start = Microseconds();
    }

    public void Dispose()
    {
        Stop();
    }

    public void Stop()
    {
        // An explicit Stop followed by Dispose therefore writes only one event.
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        // Enabled is read when the timer stops, not when it starts, so its value at that moment
        // decides whether the scope is written.
        if (Profiling.Enabled)
        {
            Instrumentor.Get().WriteProfile(new ProfileResult(_name, _start, Microseconds()), System.Environment.CurrentManagedThreadId);
        }
    }

    private static long Microseconds()
    {
        // With a Frequency of 10,000,000 and 25,000 elapsed ticks, this gives 25,000 × 1,000,000 /
        // 10,000,000 = 2,500 µs.
        return _clock.ElapsedTicks * 1_000_000 / Stopwatch.Frequency;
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
        // The scope is disposed whether func returns or throws, so the call is timed in both
        // cases.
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
