using Godot;
using System.Collections.Generic;

/// <summary>
/// Node that hands its gaze estimates to the registered observers.
/// Observers are registered on the main thread and notified from the processing thread.
/// </summary>
public abstract partial class EyeTrackingProducer : Node
{
    private readonly List<IEyeTrackingObserver> _observers = new List<IEyeTrackingObserver>();
    private readonly object _observersLock = new object();

    public void RegisterObserver(IEyeTrackingObserver observer)
    {
        lock (_observersLock)
        {
            if (!_observers.Contains(observer))
            {
                _observers.Add(observer);
            }
        }
    }

    protected void NotifyObservers(EyeTrackingData data)
    {
        IEyeTrackingObserver[] observers;
        lock (_observersLock)
        {
            observers = _observers.ToArray();
        }

        foreach (var observer in observers)
        {
            observer.OnEyeDataUpdate(data);
        }
    }
}
