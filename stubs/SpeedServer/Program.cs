// Stand-in for the public speed-test server that Uplink.Core.SpeedTest uses, which cannot be reached
// here. It serves only what SpeedTest calls: GET /__down?bytes=N and POST /__up.
// Start: dotnet run --project stubs/SpeedServer -- --urls http://127.0.0.1:8765

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var chunk = new byte[64 * 1024];
Random.Shared.NextBytes(chunk);

// N bytes, with the headers SpeedTest reads to name the server and the caller's own address.
app.MapGet("/__down", async (HttpContext ctx, long? bytes) =>
{
    var left = Math.Max(0, bytes ?? 0);
    ctx.Response.Headers["colo"] = "LOCAL";
    ctx.Response.Headers["city"] = "Stand-in";
    ctx.Response.Headers["asn"] = "64512";
    ctx.Response.Headers["cf-meta-ip"] = ctx.Connection.RemoteIpAddress?.ToString() ?? "";
    ctx.Response.ContentType = "application/octet-stream";
    ctx.Response.ContentLength = left;
    while (left > 0 && !ctx.RequestAborted.IsCancellationRequested)
    {
        var n = (int)Math.Min(left, chunk.Length);
        await ctx.Response.Body.WriteAsync(chunk.AsMemory(0, n), ctx.RequestAborted);
        left -= n;
    }
});

// Reads the whole upload, then answers 200.
app.MapPost("/__up", async (HttpContext ctx) =>
{
    await ctx.Request.Body.CopyToAsync(Stream.Null, ctx.RequestAborted);
    return Results.Ok();
});

app.Run();
