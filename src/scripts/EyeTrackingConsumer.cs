/*
 * Base Godot node that takes eye-tracking updates through the observer interface, stores the
 * latest one and passes it to a subclass's ProcessData while enabled.
 */
using Godot;

public abstract partial class EyeTrackingConsumer : Node, IEyeTrackingObserver
{
    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Enable or Disable runs only when the value actually changes.
            if (_enabled != value)
            {
                if (value)
                {
                    Enable();
                }
                else
                {
                    Disable();
                }
            }
        }
    }

    protected EyeTrackingData LastData { get; private set; }

    protected abstract void ProcessData(EyeTrackingData data);

    protected EyeTrackingConsumer(string name = null)
    {
        Name = name ?? GetType().Name;
        Enabled = true;
    }

    public virtual void OnEyeDataUpdate(EyeTrackingData data)
    {
        // While disabled, updates are dropped and LastData keeps the last accepted sample.
        if (Enabled)
        {
            LastData = data;
            ProcessData(data);
        }
    }

    public virtual void Enable()
    {
        // Writes the field directly, because setting Enabled here would call back into this
        // method.
        _enabled = true;
        GD.Print($"Enabled {Name}");
    }

    public virtual void Disable()
    {
        _enabled = false;
        GD.Print($"Disabled {Name}");
    }
}
