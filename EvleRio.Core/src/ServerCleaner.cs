using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvleRio.Core.Licence;

namespace EvleRio.Core;

/// <summary>The cleaning pass could not give a usable reply; the words are pasted as heard.</summary>
public sealed class CleanException(string message) : Exception(message);

/// <summary>Asks the server to rewrite a transcript, authenticated with the licence's token.</summary>
public sealed class ServerCleaner : IServerCleaner
{
    readonly HttpClient http;
    readonly Func<string> token;

    public ServerCleaner(HttpClient http, Func<string> token)
    {
        this.http = http;
        this.token = token;
    }

    public async Task<string> CleanAsync(string text, string style,
        IReadOnlyList<string> vocabulary, CancellationToken ct)
    {
        // token() is read on every call, so a renewed licence is used at once.
        using var request = new HttpRequestMessage(HttpMethod.Post, Server.CleanEndpoint)
        {
            Content = JsonContent.Create(new { text, style, vocabulary }),
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token()) },
        };
        using var reply = await http.SendAsync(request, ct);
        if (reply.StatusCode != System.Net.HttpStatusCode.OK)
            throw new CleanException($"server error {(int)reply.StatusCode}");
        var body = await reply.Content.ReadAsStringAsync(ct);
        try
        {
            if (JsonNode.Parse(body) is JsonObject o && o["text"] is { } t && t.GetValueKind() == JsonValueKind.String)
                return t.GetValue<string>();
        }
        catch (JsonException) { }
        throw new CleanException("no text in the reply");
    }

    /// <summary>
    /// The user's terms that help this text, at most max: those heard in it first, then the rest
    /// in list order, so a long dictionary still fits in one request.
    /// </summary>
    public static IReadOnlyList<string> Vocabulary(string text, IReadOnlyList<string> terms, int max)
        // OrderBy is stable, so each group keeps the list's order.
        => terms.OrderBy(t => !text.Contains(t, StringComparison.OrdinalIgnoreCase)).Take(max).ToList();
}
