// Stand-in for Azure OpenAI, the hosted LLM, which can't be had here. It listens on 127.0.0.1 and
// answers the chat-completions route with the turns its caller queued; it holds no replies of its own.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AzureOpenAI;

/// <summary>
/// Answers POST /openai/deployments/{deployment}/chat/completions with the next queued turn, as
/// JSON or as server-sent events when the request asks "stream": true. Every request body is kept
/// in Requests. With nothing queued it answers 400 at once.
/// </summary>
public sealed class ChatCompletionsStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Queue<Turn> _turns = new();
    private readonly List<string> _requests = new();
    private int _callId;

    public ChatCompletionsStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Endpoint = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Endpoint);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// The URL to give as the Azure OpenAI endpoint.
    /// </summary>
    public string Endpoint { get; }

    /// <summary>
    /// The bodies of the chat requests received so far, in order.
    /// </summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    public int PendingTurns
    {
        get { lock (_turns) return _turns.Count; }
    }

    /// <summary>
    /// Queues an assistant text reply; null content gives a reply with no text.
    /// </summary>
    public ChatCompletionsStandIn Reply(string? content)
    {
        Enqueue(new Turn(200, content, new(), null, null));
        return this;
    }

    /// <summary>
    /// Queues one assistant turn calling the named functions ("Plugin-Function") with the given
    /// arguments, serialized to JSON.
    /// </summary>
    public ChatCompletionsStandIn CallTools(params (string Name, object Arguments)[] calls)
    {
        Enqueue(new Turn(200, null, calls.Select(c => (c.Name, JsonSerializer.Serialize(c.Arguments))).ToList(), null, null));
        return this;
    }

    /// <summary>
    /// Queues an error status with a message, and a retry-after-ms header when given.
    /// </summary>
    public ChatCompletionsStandIn Fail(int status, string message, int? retryAfterMs = null, int times = 1)
    {
        for (var i = 0; i < times; i++)
        {
            Enqueue(new Turn(status, null, new(), message, retryAfterMs));
        }
        return this;
    }

    private void Enqueue(Turn turn)
    {
        lock (_turns) _turns.Enqueue(turn);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                return;
            }

            try
            {
                await HandleAsync(context);
            }
            catch (Exception ex)
            {
                await WriteAsync(context.Response, 500, ErrorBody(ex.Message), "application/json");
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var path = context.Request.Url?.AbsolutePath ?? string.Empty;
        var segments = path.Trim('/').Split('/');
        // Only the method and the path are checked. No api-key or Authorization header is read,
        // whereas the hosted service refuses a request without a valid key with 401.
        if (context.Request.HttpMethod != "POST" || segments.Length != 5 || segments[0] != "openai" ||
            segments[1] != "deployments" || segments[3] != "chat" || segments[4] != "completions")
        {
            await WriteAsync(context.Response, 404, ErrorBody($"No route for {context.Request.HttpMethod} {path}"), "application/json");
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            body = await reader.ReadToEndAsync();
        }
        lock (_requests) _requests.Add(body);

        Turn? turn;
        lock (_turns) _turns.TryDequeue(out turn);
        if (turn == null)
        {
            await WriteAsync(context.Response, 400, ErrorBody("No reply is queued on the stand-in."), "application/json");
            return;
        }

        if (turn.Status != 200)
        {
            if (turn.RetryAfterMs != null)
            {
                context.Response.AddHeader("retry-after-ms", turn.RetryAfterMs.Value.ToString());
            }
            await WriteAsync(context.Response, turn.Status, ErrorBody(turn.ErrorMessage ?? "Error"), "application/json");
            return;
        }

        var deployment = segments[2];
        var toolCalls = turn.ToolCalls.Select(c => new
        {
            id = $"call_{Interlocked.Increment(ref _callId)}",
            type = "function",
            function = new { name = c.Name, arguments = c.Arguments }
        }).ToList();
        var finishReason = toolCalls.Count > 0 ? "tool_calls" : "stop";
        var completionText = (turn.Content ?? string.Empty) + string.Concat(turn.ToolCalls.Select(c => c.Name + c.Arguments));
        // Token counts are a quarter of the character count, at least 1 each, not a tokenizer's
        // counts as the hosted service gives. A 400-character body gives prompt_tokens 100.
        var usage = new
        {
            prompt_tokens = Math.Max(1, body.Length / 4),
            completion_tokens = Math.Max(1, completionText.Length / 4),
            total_tokens = Math.Max(1, body.Length / 4) + Math.Max(1, completionText.Length / 4)
        };
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        using var request = JsonDocument.Parse(body);
        var stream = request.RootElement.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True;
        if (!stream)
        {
            var message = toolCalls.Count > 0
                ? (object)new { role = "assistant", content = turn.Content, tool_calls = toolCalls }
                : new { role = "assistant", content = turn.Content };
            var json = JsonSerializer.Serialize(new
            {
                id = "chatcmpl-standin",
                @object = "chat.completion",
                created,
                model = deployment,
                choices = new[] { new { index = 0, message, finish_reason = finishReason } },
                usage
            });
            await WriteAsync(context.Response, 200, json, "application/json");
            return;
        }

        var events = new List<object>();
        // The whole text goes out in one chunk, and each tool call with all its arguments in one
        // more. The hosted service splits both across many chunks.
        if (!string.IsNullOrEmpty(turn.Content))
        {
            events.Add(new { role = "assistant", content = turn.Content });
        }
        events.AddRange(toolCalls.Select((c, i) => (object)new
        {
            tool_calls = new[] { new { index = i, c.id, c.type, c.function } }
        }));

        var sse = new StringBuilder();
        foreach (var delta in events)
        {
            sse.Append(Chunk(created, deployment, new[] { new { index = 0, delta, finish_reason = (string?)null } }, null));
        }
        sse.Append(Chunk(created, deployment, new[] { new { index = 0, delta = (object)new { }, finish_reason = (string?)finishReason } }, usage));
        sse.Append("data: [DONE]\n\n");
        await WriteAsync(context.Response, 200, sse.ToString(), "text/event-stream");
    }

    private static string Chunk(long created, string deployment, object choices, object? usage) =>
        "data: " + JsonSerializer.Serialize(new
        {
            id = "chatcmpl-standin",
            @object = "chat.completion.chunk",
            created,
            model = deployment,
            choices,
            usage
        }) + "\n\n";

    private static string ErrorBody(string message) =>
        JsonSerializer.Serialize(new { error = new { code = "standin_error", message } });

    private static async Task WriteAsync(HttpListenerResponse response, int status, string content, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }

    private sealed record Turn(int Status, string? Content, List<(string Name, string Arguments)> ToolCalls, string? ErrorMessage, int? RetryAfterMs);
}
