/*
 * Runs eye-image inference with ONNX Runtime inside a Godot node. LoadModel must run first: it
 * reads the model file, reverses a repeating-key XOR over its bytes, builds a session that prefers
 * DirectML and falls back to CPU, and records the first input's name and shape plus the second
 * input's name. ProcessFrame relies on those recorded values: PreprocessFrame turns an OpenCV Mat
 * into a 1xCxHxW float tensor, which is sent together with a one-element eye-side tensor, and the
 * first output comes back as a flat float array. GetTopPredictions ranks the entries of that
 * array.
 */
using Godot;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Neural network class for eye tracking
/// </summary>
public partial class NeuralNetwork : Node
{
    private InferenceSession _session;
    private string _inputName;
    private string _eyeSideInputName;
    /// <summary>
    /// These 1x256x256 defaults stay in effect until LoadModel replaces them with values from the
    /// model's input metadata.
    /// </summary>
    private int _inputHeight = 256;
    private int _inputWidth = 256;
    private int _inputChannels = 1;
    
    [Export] public string EncryptedModelPath { get; set; } = "";
    
    public override void _Ready()
    {
    }

    public void LoadModel()
    {
        GD.Print("Loading model from: " + EncryptedModelPath);
        
        string modelPath = ProjectSettings.GlobalizePath(EncryptedModelPath);

        byte[] modelData = DecryptModel(modelPath);
            
        SessionOptions options = new SessionOptions();
        var providers = OrtEnv.Instance().GetAvailableProviders();
        bool dmlAvailable = providers.Any(provider => provider == "DmlExecutionProvider");

        if(dmlAvailable == true)
        {
            try
            {
                GD.Print("Attempting to use DirectML acceleration");
                options.AppendExecutionProvider_DML();
                GD.Print("DirectML provider added successfully");
            }
            catch (Exception ex)
            {
                GD.PrintErr($"Failed to initialize DirectML: {ex.Message}");
                GD.Print("Falling back to CPU only");
                // A fresh SessionOptions keeps a partly configured DirectML setup from being
                // carried into the session. Both branches then reach the CPU append below.
                options = new SessionOptions();
            }
        }
        else
        {
           GD.Print("DirectML not available, using CPU");
        }
        
        options.AppendExecutionProvider_CPU();
        
        _session = new InferenceSession(modelData, options);
        
        var inputInfo = _session.InputMetadata.First();
        _inputName = inputInfo.Key;
        // ElementAt(1) needs the model to declare at least two inputs, or it throws. The eye-side
        // input is taken as the second key in the metadata's enumeration order.
        _eyeSideInputName = _session.InputMetadata.Keys.ElementAt(1);
        
        int[] dims = inputInfo.Value.Dimensions;
        // The shape is read in NCHW order. For example, dims [1,1,128,128] give 1 channel, 128
        // high and 128 wide, while a two-element shape [1,3] gives 3 channels and keeps the
        // 256x256 defaults.
        _inputChannels = dims.Length > 1 ? dims[1] : 1;
        _inputHeight = dims.Length > 2 ? dims[2] : 256;
        _inputWidth = dims.Length > 3 ? dims[3] : 256;
        
        GD.Print("Model loaded successfully");
        GD.Print("Input name: " + _inputName);
        GD.Print("Eye side input name: " + _eyeSideInputName);
        GD.Print($"Input shape: 1x{_inputChannels}x{_inputHeight}x{_inputWidth}");
        
        GD.Print("Model outputs:");
        foreach (var output in _session.OutputMetadata)
        {
            GD.Print("  - " + output.Key + ": " + string.Join("x", output.Value.Dimensions));
        }
    }
    
    private byte[] DecryptModel(string obfuscatedModelPath)
    {
        byte[] key1 = System.Text.Encoding.UTF8.GetBytes("KEY_PART_1_PLACEHOLDER");
        byte[] key2 = System.Text.Encoding.UTF8.GetBytes("KEY_PART_2_PLACEHOLDER");
        byte[] key3 = System.Text.Encoding.UTF8.GetBytes("KEY_PART_3_PLACEHOLDER");
        byte[] key4 = System.Text.Encoding.UTF8.GetBytes("KEY_PART_4_PLACEHOLDER");

        // The four parts are placed back to back, so the key length is the sum of the four
        // lengths.
        byte[] combinedKey = new byte[key1.Length + key2.Length + key3.Length + key4.Length];
        Buffer.BlockCopy(key1, 0, combinedKey, 0, key1.Length);
        Buffer.BlockCopy(key2, 0, combinedKey, key1.Length, key2.Length);
        Buffer.BlockCopy(key3, 0, combinedKey, key1.Length + key2.Length, key3.Length);
        Buffer.BlockCopy(key4, 0, combinedKey, key1.Length + key2.Length + key3.Length, key4.Length);
        
        byte[] obfuscatedData = System.IO.File.ReadAllBytes(obfuscatedModelPath);
        byte[] data = new byte[obfuscatedData.Length];
        for (int i = 0; i < obfuscatedData.Length; i++)
        {
            // The modulo repeats the key across the file. With a 40-byte key, byte 45 is XORed
            // with key byte 5. Running the same XOR a second time restores the original bytes.
            data[i] = (byte)(obfuscatedData[i] ^ combinedKey[i % combinedKey.Length]);
        }
        
        return data;
    }
    
    private void SaveDebugModel(byte[] data, string filename)
    {
        string debugDir = "debug";
        if (!System.IO.Directory.Exists(debugDir))
        {
            System.IO.Directory.CreateDirectory(debugDir);
        }
        
        string filepath = System.IO.Path.Combine(debugDir, filename);
        System.IO.File.WriteAllBytes(filepath, data);
        GD.Print($"Saved debug file: {filepath} ({data.Length} bytes)");
    }

    public float[] ProcessFrame(Mat frame, bool isRightEye = false)
    {
        // Prepare input tensor
        var tensor = PreprocessFrame(frame);
        
        // Create side tensor (0 for left, 1 for right)
        var sideTensor = new DenseTensor<float>(new[] { 1 });
        // The model receives 1.0 for the right eye and 0.0 for the left.
        sideTensor[0] = isRightEye ? 1.0f : 0.0f;
        
        // Create input with names matching the model's InputMetadata
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_inputName, tensor),
            NamedOnnxValue.CreateFromTensor(_eyeSideInputName, sideTensor)
        };
        
        // Run inference
        if (_session == null)
        {
            return null;
        }
        
        // The using statement disposes the result collection at the end of the method. ToArray
        // below copies the values out, so the returned array stays valid afterwards.
        using var results = _session.Run(inputs);
        
        // Get first output
        var output = results.First();
        // The as cast yields null when the first output isn't a float DenseTensor, which leads to
        // the error path.
        var tensorOutput = output.Value as DenseTensor<float>;
        
        if (tensorOutput != null)
        {
            // Convert tensor to a float array for easier handling
            return tensorOutput.ToArray();
        }
        
        GD.PrintErr("Output is not a float tensor");
        return null;
    }
    
    private DenseTensor<float> PreprocessFrame(Mat frame)
    {
        // Don't dispose the incoming frame - caller is responsible
        using (var processed = frame.Clone())
        {
            // Convert to grayscale if needed
            if (_inputChannels == 1 && processed.Channels() > 1)
            {
                // Converting in place on the clone leaves the caller's Mat unchanged. The code
                // takes the source to be in BGR channel order.
                Cv2.CvtColor(processed, processed, ColorConversionCodes.BGR2GRAY);
            }
            
            // Resize to expected input size
            if (processed.Width != _inputWidth || processed.Height != _inputHeight)
            {
                // The resize stretches to the exact model size without keeping the aspect ratio.
                Cv2.Resize(processed, processed, new Size(_inputWidth, _inputHeight));
            }
            
            // Create tensor
            var tensor = new DenseTensor<float>(new[] { 1, _inputChannels, _inputHeight, _inputWidth });
            
            // Fill tensor with normalized pixel values
            if (_inputChannels == 1)
            {
                for (int y = 0; y < _inputHeight; y++)
                {
                    for (int x = 0; x < _inputWidth; x++)
                    {
                        // At<byte> reads an 8-bit pixel, and dividing by 255 maps it into 0..1.
                        // For example, 128 becomes about 0.502.
                        float value = processed.At<byte>(y, x) / 255.0f;
                        tensor[0, 0, y, x] = value;
                    }
                }
            }
            
            return tensor;
        }
    }

    /// <summary>
    /// Entries are sorted by value and keyed by their original index, so keys never repeat. For
    /// example, [0.1,0.7,0.2] with topK 2 gives {1:0.7, 2:0.2}. When topK exceeds the length, all
    /// entries are returned.
    /// </summary>
    public Dictionary<int, float> GetTopPredictions(float[] predictions, int topK = 5)
    {
        // Find the top K indices by value
        return predictions
            .Select((value, index) => new { Value = value, Index = index })
            .OrderByDescending(x => x.Value)
            .Take(topK)
            .ToDictionary(x => x.Index, x => x.Value);
    }
}
