// Stand-in for the Beyond Eyetracking backend server (users, trained models, uploads, training jobs): a local HTTP server that keeps its data in files under a data folder and re-reads them on every request.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = 5080;
string dir = Path.Combine(Directory.GetCurrentDirectory(), "stubs/Backend/data");
if (!Directory.Exists(dir)) dir = Path.GetFullPath("data");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") dir = Path.GetFullPath(args[i + 1]);
}
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Backend listening on http://127.0.0.1:{port}/ (data: {dir})");
Console.Out.Flush();
while (true)
{
    var ctx = listener.GetContext();
    var req = ctx.Request;
    string path = Uri.UnescapeDataString(req.Url!.AbsolutePath);
    int status;
    byte[] body;
    string type = "application/json";
    try { (status, body, type) = Handle(req, path); }
    catch (Exception e) { (status, body) = (500, Json(new { error = e.Message })); }
    try
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
        Console.WriteLine($"{req.HttpMethod} {path} {status}");
    }
    catch (Exception e) { Console.WriteLine($"{req.HttpMethod} {path} {(e is ObjectDisposedException ? "411" : "failed: " + e.GetType().Name)}"); }
    Console.Out.Flush();
}

(int, byte[], string) Handle(HttpListenerRequest req, string path)
{
    const string J = "application/json";
    var users = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "users.json")))!.AsArray();
    string auth = req.Headers["Authorization"] ?? "";
    string? user = auth.StartsWith("Bearer ")
        ? users.FirstOrDefault(u => (string?)u!["token"] == auth[7..])?["user_id"]?.GetValue<string>()
        : null;
    if (user == null) return (401, Json(new { error = "invalid token" }), J);
    string m = req.HttpMethod;
    if (m == "GET" && path == "/api/user")
    {
        string ud = Path.Combine(dir, user);
        var models = Directory.Exists(ud)
            ? Directory.GetDirectories(ud).SelectMany(d => Directory.GetFiles(d, "*.model"))
                .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray()
            : [];
        return (200, Json(new { user_id = user, models }), J);
    }
    if (m == "GET" && path.StartsWith("/api/models/"))
    {
        string rel = path["/api/models/".Length..];
        string owner = rel.Split('/')[0];
        string file = Path.Combine(dir, rel);
        if (!rel.Contains("..") && rel.StartsWith(user + "/") && File.Exists(file))
            return (200, File.ReadAllBytes(file), "application/octet-stream");
        if (!rel.Contains("..") && owner != user && users.Any(u => (string?)u!["user_id"] == owner))
            return (403, Json(new { error = "forbidden" }), J);
        return (404, Json(new { error = "not found" }), J);
    }
    if (m == "POST" && path == "/api/uploads")
    {
        var ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        if (ms.Length == 0) return (400, Json(new { error = "empty body" }), J);
        string ud = Path.Combine(dir, "uploads", user);
        Directory.CreateDirectory(ud);
        var t = DateTime.Now;
        while (File.Exists(Path.Combine(ud, $"{t:yyyy-MM-dd_HH-mm-ss-fff}.zip"))) t = t.AddMilliseconds(1);
        string key = $"uploads/{user}/{t:yyyy-MM-dd_HH-mm-ss-fff}.zip";
        File.WriteAllBytes(Path.Combine(dir, key), ms.ToArray());
        return (200, Json(new { key }), J);
    }
    if (m == "POST" && path == "/api/training_jobs")
    {
        string? s3;
        try { s3 = JsonNode.Parse(new StreamReader(req.InputStream).ReadToEnd())!["s3_path"]!.GetValue<string>(); }
        catch (Exception) { return (400, Json(new { error = "malformed body" }), J); }
        if (s3.Contains("..") || !s3.StartsWith($"uploads/{user}/") || !s3.EndsWith(".zip") || !File.Exists(Path.Combine(dir, s3)))
            return (404, Json(new { error = "unknown upload" }), J);
        string jf = Path.Combine(dir, "jobs.json");
        var jobs = File.Exists(jf) ? JsonNode.Parse(File.ReadAllText(jf))!.AsArray() : new JsonArray();
        int id = jobs.Count + 1;
        jobs.Add(new JsonObject { ["job_id"] = id, ["user_id"] = user, ["s3_path"] = s3, ["queued_at"] = DateTime.Now.ToString("s") });
        File.WriteAllText(jf, jobs.ToJsonString());
        return (200, Json(new { job_id = id }), J);
    }
    return (404, Json(new { error = "not found" }), J);
}

static byte[] Json(object o) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o));
