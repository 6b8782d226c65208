using System;
using Godot;

/// <summary>
/// OneEuroFilter implementation for 1D signal
/// </summary>
public class OneEuroFilter
{
    private float _minCutoff;  // Minimum cutoff frequency
    private float _beta;       // Speed coefficient
    private float _dCutoff;    // Derivative cutoff frequency
    private float _lastTime;
    private float _lastValue;
    private float _lastDelta;
    private bool _firstTime;
    
    /// <summary>
    /// Create a new OneEuroFilter
    /// </summary>
    /// <param name="minCutoff">Minimum cutoff frequency (lower = more smoothing)</param>
    /// <param name="beta">Speed coefficient (higher = more responsiveness to fast movements)</param>
    /// <param name="dCutoff">Derivative cutoff frequency</param>
    public OneEuroFilter(float minCutoff = 1.0f, float beta = 0.0f, float dCutoff = 1.0f)
    {
        _minCutoff = minCutoff;
        _beta = beta;
        _dCutoff = dCutoff;
        _firstTime = true;
    }
    
    /// <summary>
    /// Filter a value using the One Euro Filter algorithm
    /// </summary>
    public float Filter(float value, float time)
    {
        // The first sample passes through unchanged and seeds the state, with the derivative
        // starting at zero.
        if (_firstTime)
        {
            _lastTime = time;
            _lastValue = value;
            _lastDelta = 0.0f;
            _firstTime = false;
            return value;
        }
        
        // No time has passed since the last value: the estimate stays where it is
        if (time == _lastTime)
            return _lastValue;
        
        // Calculate derivative
        float delta = (value - _lastValue) / (time - _lastTime);
        
        // Smooth the derivative
        float alphaD = Alpha(_dCutoff, time - _lastTime);
        // The derivative is smoothed exponentially, so noise does not swing the cutoff.
        float dEstimated = alphaD * delta + (1 - alphaD) * _lastDelta;
        
        // Calculate adaptive cutoff
        float cutoff = _minCutoff + _beta * Math.Abs(dEstimated);
        
        // Apply filter
        float alpha = Alpha(cutoff, time - _lastTime);
        // The cutoff grows with speed, so fast movement is smoothed less and lags less.
        float est = alpha * value + (1 - alpha) * _lastValue;
        
        // Update state
        _lastTime = time;
        // The filtered value is stored, not the raw one, so the next derivative is measured from
        // the estimate.
        _lastValue = est;
        _lastDelta = dEstimated;
        
        return est;
    }
    
    /// <summary>
    /// Calculate filter alpha coefficient
    /// </summary>
    private float Alpha(float cutoff, float deltaTime)
    {
        // For a 1 Hz cutoff at 60 fps: tau ≈ 0.159 and dt ≈ 0.0167, so alpha ≈ 0.095. A zero
        // cutoff gives an infinite tau and alpha 0.
        float tau = 1.0f / (2.0f * MathF.PI * cutoff);
        return 1.0f / (1.0f + tau / deltaTime);
    }
    
    /// <summary>
    /// Reset the filter state
    /// </summary>
    public void Reset()
    {
        // Only the flag is cleared. The next Filter call overwrites the old state.
        _firstTime = true;
    }
    
    /// <summary>
    /// Gets or sets the minimum cutoff frequency
    /// </summary>
    public float MinCutoff 
    { 
        get => _minCutoff;
        set => _minCutoff = value;
    }
    
    /// <summary>
    /// Gets or sets the beta coefficient
    /// </summary>
    public float Beta 
    { 
        get => _beta;
        set => _beta = value;
    }
    
    /// <summary>
    /// Gets or sets the derivative cutoff frequency
    /// </summary>
    public float DCutoff 
    { 
        get => _dCutoff;
        set => _dCutoff = value;
    }
}
