// Stands in for the tips payment service: a plain server that commands the plug-in over /ws and takes its HTTP calls.
using System.Net.WebSockets;
using System.Text;

Console.SetOut(TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }));

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

WebSocket? current = null;

// /ws: one plug-in at a time; its messages go to stdout, stdin lines go to it.
app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest || current != null)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    current = socket;
    Console.WriteLine($"connected {context.Request.QueryString}");
    Console.WriteLine($"auth {context.Request.Headers.Authorization}");
    var buffer = new byte[8192];
    var message = new MemoryStream();
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                Console.WriteLine("ws " + OneLine(Encoding.UTF8.GetString(message.ToArray())));
                message.SetLength(0);
            }
        }
    }
    catch (WebSocketException)
    {
        // The plug-in dropped the link without a close handshake.
    }
    finally
    {
        current = null;
        Console.WriteLine("closed");
    }
});

// The HTTP routes the plug-in calls: print what they get, answer 200.
app.MapPost("/api/operation/plugin/callback", (HttpRequest request) =>
{
    Console.WriteLine($"auth {request.Headers.Authorization}");
    return Print(request, "{}");
});
app.MapPost("/api/log/plugin/files", (HttpRequest request) => Print(request, "{}"));
app.MapPost("/api/log/plugin/text", (HttpRequest request) => Print(request, "{}"));
app.MapPost("/api/trouble/plugin", (HttpRequest request) => Print(request, "{}"));
app.MapPost("/api/session/plugin/report", (HttpRequest request) => Print(request, "{}"));
app.MapPost("/api/order/plugin/changed", (HttpRequest request) => Print(request, "{}"));
app.MapGet("/api/command/plugin", (HttpRequest request) => Print(request, "{\"commands\":[]}"));
app.MapPost("/api/command/plugin/result/{id}", (HttpRequest request) => Print(request, "{}"));
// No licence here: every activation request is refused with an empty list.
app.MapGet("/api/organization/plugin/activation", (HttpRequest request) => Print(request, "[]"));

app.Lifetime.ApplicationStarted.Register(() =>
{
    Console.WriteLine("listening");
    new Thread(SendStandardInput) { IsBackground = true }.Start();
});
app.Run();

// Each line on stdin is one text message to the connected plug-in.
void SendStandardInput()
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        var socket = current;
        if (socket == null)
        {
            Console.WriteLine("not connected");
            continue;
        }
        try
        {
            socket.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
            Console.WriteLine("not connected");
        }
    }
}

static async Task<IResult> Print(HttpRequest request, string answer)
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    Console.WriteLine($"{request.Method} {request.Path}{request.QueryString} {OneLine(body)}".TrimEnd());
    return Results.Text(answer, "application/json");
}

static string OneLine(string text) => text.Replace("\r", "").Replace("\n", " ");
