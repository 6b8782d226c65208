using Godot;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Utility class for loading and using recorded frustum data to project 3D world coordinates into screen space
/// </summary>
public partial class FrustumLoader : Node
{
    // Store projection matrices
    public Godot.Projection LeftProjection { get; private set; }
    public Godot.Projection RightProjection { get; private set; }
    public float NearClip { get; private set; }
    public float FarClip { get; private set; }
    public DateTime RecordedAt { get; private set; }

    // Inverse projection matrices for unprojecting coordinates
    public Godot.Projection InverseLeftProjection { get; private set; }
    public Godot.Projection InverseRightProjection { get; private set; }

    // Path to our data file
    private string _dataFilePath;

    // Loading status
    public bool IsLoaded { get; private set; } = false;

    // Constructor
    public FrustumLoader(string filePath = "recorded_data/frustum_data.json")
    {
        // Opened through System.IO, so relative paths resolve against the process working
        // directory.
        _dataFilePath = filePath;
    }

    /// <summary>
    /// Loads frustum data from the specified file path
    /// </summary>
    public bool LoadFrustumData()
    {
        try
        {
            if (!File.Exists(_dataFilePath))
            {
                GD.PrintErr($"Frustum data file not found: {_dataFilePath}");
                return false;
            }

            string jsonString = File.ReadAllText(_dataFilePath);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            FrustumData data = JsonSerializer.Deserialize<FrustumData>(jsonString, options);

            // Reconstruct projection matrices from the 2D arrays
            LeftProjection = new Godot.Projection(
                new Godot.Vector4(data.LeftProjection.X[0], data.LeftProjection.X[1], data.LeftProjection.X[2], data.LeftProjection.X[3]),
                new Godot.Vector4(data.LeftProjection.Y[0], data.LeftProjection.Y[1], data.LeftProjection.Y[2], data.LeftProjection.Y[3]),
                new Godot.Vector4(data.LeftProjection.Z[0], data.LeftProjection.Z[1], data.LeftProjection.Z[2], data.LeftProjection.Z[3]),
                new Godot.Vector4(data.LeftProjection.W[0], data.LeftProjection.W[1], data.LeftProjection.W[2], data.LeftProjection.W[3])
            );
            RightProjection = new Godot.Projection(
                new Godot.Vector4(data.RightProjection.X[0], data.RightProjection.X[1], data.RightProjection.X[2], data.RightProjection.X[3]),
                new Godot.Vector4(data.RightProjection.Y[0], data.RightProjection.Y[1], data.RightProjection.Y[2], data.RightProjection.Y[3]),
                new Godot.Vector4(data.RightProjection.Z[0], data.RightProjection.Z[1], data.RightProjection.Z[2], data.RightProjection.Z[3]),
                new Godot.Vector4(data.RightProjection.W[0], data.RightProjection.W[1], data.RightProjection.W[2], data.RightProjection.W[3])
            );

            // Load clip planes
            NearClip = data.NearClip;
            FarClip = data.FarClip;
            // Any other date format throws, and the catch below then returns false.
            RecordedAt = DateTime.ParseExact(data.RecordedAt, "yyyy-MM-dd_HH-mm-ss", null);

            // Compute and cache the inverses
            InverseLeftProjection = LeftProjection.Inverse();
            InverseRightProjection = RightProjection.Inverse();

            IsLoaded = true;
            GD.Print($"Frustum data loaded successfully from {_dataFilePath}");
            GD.Print($"Recorded at: {RecordedAt}");

            return true;
        }
        catch (Exception e)
        {
            GD.PrintErr($"Error loading frustum data: {e.Message}");
            GD.PrintErr(e.StackTrace);
            IsLoaded = false;
            return false;
        }
    }

    /// <summary>
    /// Asynchronously loads frustum data from the specified file path
    /// </summary>
    public async Task<bool> LoadFrustumDataAsync()
    {
        // The load runs on a thread-pool thread, so the properties are written off the calling
        // thread.
        return await Task.Run(() => LoadFrustumData());
    }

    /// <summary>
    /// Projects a 3D world position into screen space using the loaded frustum data
    /// </summary>
    public Vector2 ProjectToScreen(Vector3 worldPosition, Transform3D transformMatrix, bool useLeftEye = true)
    {
        if (!IsLoaded)
        {
            GD.PrintErr("Cannot project position: Frustum data not loaded");
            return Vector2.Zero;
        }
        
        // The transform is inverted so the world point is expressed in the eye's local space
        // before projecting.
        Vector3 localPoint = transformMatrix.Inverse() * worldPosition;
        Projection projMatrix = useLeftEye ? LeftProjection : RightProjection;
        
        // 1) curry the Vector3 into a Vector4
        Vector4 clipSpace = projMatrix * new Vector4(localPoint.X, localPoint.Y, localPoint.Z, 1);
        
        // 2) make sure we don't divide by zero by mistake
        float w = clipSpace.W;
        
        // A w near zero means the point lies in the eye plane. Vector2.Zero is returned here, the
        // same value as the not-loaded case.
        if (Mathf.Abs(w) < 0.0001f) {
            GD.PrintErr("Division by zero in perspective projection");
            return Vector2.Zero;
        }
        
        // 3) convert from homogenous coordinates to NDC
        Vector2 ndcPosition = new Vector2(      
            (clipSpace.X / w + 1) * 0.5f,
            (clipSpace.Y / w + 1) * 0.5f
        );
        
        // Values run 0..1, not -1..1: an NDC x of 0.5 becomes (0.5 + 1) * 0.5 = 0.75.
        // ScreenPositionToViewAngles expects this same range.
        return ndcPosition;
    }

    public Vector2 ScreenPositionToViewAngles(Vector2 screenPos, bool useLeftEye = true)
	{
		if (!IsLoaded)
		{
			GD.PrintErr("Cannot convert to view angles: Frustum data not loaded");
			return Vector2.Zero;
		}
		// 1) NDC: [-1,+1]
		Vector2 ndc = new Vector2(
			screenPos.X * 2f - 1f,
			screenPos.Y * 2f - 1f
		);

		// 2) unproject to get x/y/z in “view” space
		Godot.Projection invProj = useLeftEye ? InverseLeftProjection : InverseRightProjection;
		Vector3 viewPos = UnprojectNDC(ndc, invProj);

		// 3) convert to yaw/pitch in godot 3D coordinates
		float yaw = Mathf.RadToDeg(Mathf.Atan2(viewPos.X, -viewPos.Z));
		// Pitch is measured against the horizontal length, which keeps it within -90..90 degrees.
		float pitch = Mathf.RadToDeg(Mathf.Atan2(viewPos.Y, Mathf.Sqrt(viewPos.X * viewPos.X + viewPos.Z * viewPos.Z)));
		
		// Shifts yaw by 3.085 degrees in opposite directions per eye: the left eye subtracts it,
		// the right eye adds it, so a raw yaw of 10 gives 6.915 left and 13.085 right.
		return new Vector2(yaw - (useLeftEye ? 1 : -1) * 3.085f, pitch);
	}
	/// <summary>
	/// Unprojects at NDC depth 1 and returns only a unit direction, so the distance along the ray
	/// is discarded.
	/// </summary>
	private Vector3 UnprojectNDC(Vector2 ndcPos, Godot.Projection invProjection)
	{
		// 1) build clip‐space point (w=1)
		Vector4 clip = invProjection * new Vector4(ndcPos.X, ndcPos.Y, 1f, 1f);
		clip /= clip.W;
		// 2) view‐space is .X/.Y/.Z, normalize it
		return new Vector3(clip.X, clip.Y, clip.Z).Normalized();
	}

    /* Data structure for the loaded JSON */
    private class FrustumData
    {
        public ProjectionData LeftProjection { get; set; }
        public ProjectionData RightProjection { get; set; }
        public float NearClip { get; set; }
        public float FarClip { get; set; }
        public string RecordedAt { get; set; }
    }

    private class ProjectionData
    {
        /// <summary>
        /// Each array is one column of the 4x4 matrix and needs at least four values; extra values
        /// are ignored.
        /// </summary>
        public float[] X { get; set; }
        public float[] Y { get; set; }
        public float[] Z { get; set; }
        public float[] W { get; set; }
    }
}
