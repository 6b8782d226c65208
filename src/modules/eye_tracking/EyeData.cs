using Godot;

// Class to hold and manage eye data
public class EyeData{
    /// <summary>
    /// Neither constructor sets this, so it stays 0 until assigned.
    /// </summary>
    public float Timestamp 
    { 
        get; set; 
    }
    public Vector2 LeftPos 
    { 
        get; set; 
    }
    public Vector2 RightPos 
    { 
        get; set; 
    }

    // Constructor with parameters
    public EyeData(Vector2 leftPos, Vector2 rightPos)
    {
        LeftPos = leftPos;
        RightPos = rightPos;
    }

    // Default constructor
    public EyeData() : this(Vector2.Zero, Vector2.Zero) { }
}
