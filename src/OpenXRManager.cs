using System;
using Godot;

/// <summary>
/// Manager class for OpenXR integration
/// </summary>
public static class OpenXRManager
{
    /// <summary>
    /// Enables OpenXR functionality if available
    /// </summary>
    public static bool EnableOpenXR(Node node = null)
    {
        try
        {
            // Get the OpenXR interface through Godot's XRServer
            XRInterface xrInterface = XRServer.FindInterface("OpenXR");
            
            // Initialize the interface
            xrInterface?.Initialize();
            
            // Verify initialization worked
            if (xrInterface != null && xrInterface.IsInitialized())
            {
                GD.Print("OpenXR initialized successfully");
                
                // Set use_xr on viewport if node is provided
                if (node != null)
                {
                    Godot.Viewport viewport = node.GetViewport();
                    if (viewport != null)
                    {
                        try
                        {
                            viewport.Set("use_xr", true);
                            GD.Print("Set viewport.use_xr = true");
                        }
                        catch (Exception ex)
                        {
                            GD.PrintErr("Could not set viewport.use_xr: " + ex.Message);
                        }
                    }
                }
                
                DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
                
                return true;
            }
            
            GD.Print("OpenXR not initialized, please check if your headset is connected");
            return false;
        }
        catch (Exception ex)
        {
            GD.PrintErr("Error enabling OpenXR: " + ex.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Check if OpenXR is currently initialized
    /// </summary>
    public static bool IsOpenXRInitialized()
    {
        try
        {
            XRInterface xrInterface = XRServer.FindInterface("OpenXR");
            return xrInterface != null && xrInterface.IsInitialized();
        }
        catch (Exception ex)
        {
            GD.PrintErr("Error checking OpenXR status: " + ex.Message);
            return false;
        }
    }
}
