using Godot;
using System;
using System.Collections.Concurrent;
using DirectShowLib;
using OpenCvSharp;
using IntPtr = System.IntPtr;
using static OpenCvSharp.Cv2;
using System.Net.Sockets;
using System.Text.Json;

using System.Net.WebSockets;
using System.Security.Cryptography;

// Class to hold and manage eye data
public class EyeData{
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
