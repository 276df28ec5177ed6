// Stand-in for the Elnovia panel: its print API for one device token on 127.0.0.1, plus
// POST /jobs {"document": ...} -> {"id"} (the panel's print button) and GET /jobs. Jobs live in memory.
// Usage: mono Panel.exe PORT TOKEN
using System.Text;
using System.Text.Json.Nodes;

public sealed class Panel
{
    private readonly HttpListener listener = new();
    private readonly List<JsonObject> jobs = new();
    private readonly string token;
    private string printer = "";

    public static void Main(string[] args)
    {
        new Panel(int.Parse(args[0]), args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    public Panel(int port, string token)
    {
        this.token = token;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
                Answer(listener.GetContext());
        }) { IsBackground = true }.Start();
    }

    private void Answer(HttpListenerContext context)
    {
        (int status, JsonNode? reply) = (404, null);
        try
        {
            string path = context.Request.Url!.AbsolutePath, method = context.Request.HttpMethod;
            JsonObject body = method == "POST" ? JsonNode.Parse(
                new StreamReader(context.Request.InputStream).ReadToEnd())!.AsObject() : new JsonObject();
            if (path == "/jobs" && method == "GET")
                (status, reply) = (200, new JsonArray(jobs.Select(job => job.DeepClone()).ToArray()));
            else if (path == "/jobs" && method == "POST")
            {
                jobs.Add(new JsonObject
                {
                    ["id"] = (long)jobs.Count + 1, ["status"] = "queued", ["document"] = body["document"]!.DeepClone()
                });
                (status, reply) = (200, new JsonObject { ["id"] = (long)jobs.Count });
            }
            else if (path.StartsWith("/print/") && method == "POST")
                (status, reply) = context.Request.Headers["Authorization"] != "Bearer " + token
                    ? (401, null) : Print(path.Substring(7), body);
        }
        catch (Exception ex)
        {
            (status, reply) = (400, new JsonObject { ["error"] = ex.Message });
        }
        context.Response.StatusCode = status;
        byte[] bytes = Encoding.UTF8.GetBytes(reply?.ToJsonString() ?? "{}");
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private (int, JsonNode?) Print(string action, JsonObject body)
    {
        JsonObject? Claimed() => jobs.FirstOrDefault(job => job["id"]!.GetValue<long>() == body["job_id"]?.GetValue<long>()
            && job["claim_token"]?.GetValue<string>() == body["claim_token"]?.GetValue<string>());
        switch (action)
        {
            case "heartbeat":
                printer = body["printer_name"]!.GetValue<string>();
                return (200, new JsonObject());
            case "claim":
                JsonObject? job = jobs.FirstOrDefault(each => each["status"]!.GetValue<string>() == "queued");
                if (job == null)
                    return (200, new JsonObject { ["job"] = null });
                job["status"] = "claimed";
                job["claim_token"] = Guid.NewGuid().ToString("N");
                job["claimed_at"] = DateTime.UtcNow;
                job["printer_name"] = printer;
                return (200, new JsonObject
                {
                    ["job"] = new JsonObject
                    {
                        ["id"] = job["id"]!.DeepClone(), ["claim_token"] = job["claim_token"]!.DeepClone(),
                        ["printer_name"] = printer, ["document"] = job["document"]!.DeepClone()
                    }
                });
            case "validate":
                job = Claimed();
                return job?["status"]!.GetValue<string>() == "claimed" &&
                    DateTime.UtcNow - job["claimed_at"]!.GetValue<DateTime>() < TimeSpan.FromMinutes(2)
                    ? (200, new JsonObject()) : (409, null);
            case "ack":
                job = Claimed();
                if (job == null)
                    return (404, null);
                job["status"] = body["status"]!.GetValue<string>();
                job["error"] = body["error"]?.GetValue<string>();
                return (200, new JsonObject());
        }
        return (404, null);
    }
}
