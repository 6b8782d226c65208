using Godot;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BSEnroll;

/// <summary>
/// Compresses recorded data and uploads it to the backend
/// </summary>
public static class DataUploader
{
    private const int ChunkSize = 64 * 1024;

    /// <summary>
    /// Zips the folder and uploads it, authorized by the password (the testing token when null).
    /// Returns the key the backend stored the upload under, null on failure.
    /// </summary>
    public static async Task<string> CompressAndUploadData(string folder, string userId, string password, UploadProgress progress)
    {
        string zipPath = Path.Combine(Path.GetTempPath(), $"{userId}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
        try
        {
            if (progress != null) progress.Current = 0f;

            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(folder, zipPath);
            GD.Print($"Compressed {folder} to {zipPath}");

            var content = new UploadContent(await File.ReadAllBytesAsync(zipPath), progress);
            using var response = await UserDataManager.SendAsync(HttpMethod.Post, "/api/uploads", content, password ?? UserDataManager.Instance.TestingToken);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                GD.PrintErr($"Upload refused ({(int)response.StatusCode}): {body}");
                return null;
            }

            using var json = JsonDocument.Parse(body);
            return json.RootElement.GetProperty("key").GetString();
        }
        catch (Exception e)
        {
            GD.PrintErr($"Failed to upload {folder}: {e.Message}");
            return null;
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Request body that reports how much of it has been sent
    /// </summary>
    private class UploadContent : HttpContent
    {
        private readonly byte[] _data;
        private readonly UploadProgress _progress;

        public UploadContent(byte[] data, UploadProgress progress)
        {
            _data = data;
            _progress = progress;
            Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            for (int offset = 0; offset < _data.Length; offset += ChunkSize)
            {
                int count = Math.Min(ChunkSize, _data.Length - offset);
                await stream.WriteAsync(_data, offset, count);
                if (_progress != null) _progress.Current = (float)(offset + count) / _data.Length;
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _data.Length;
            return true;
        }
    }
}
