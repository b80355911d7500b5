/*
 * Sends a feedback report as one JSON POST to the server's feedback endpoint. Request builds the
 * message, calling the token function each time so the bearer header carries its current value;
 * SendAsync sends that message and reduces the outcome to true or false.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace EvleRio.Core.Licence;

/// <summary>Posts feedback to the server's feedback endpoint, authenticated
/// with a bearer token.</summary>
public sealed class FeedbackClient
{
    HttpClient http;
    Func<string> token;

    public FeedbackClient(HttpClient http, Func<string> token)
    {
        this.http = http;
        this.token = token;
    }

    public HttpRequestMessage Request(string kind, string message, string version, string os)
        => new(HttpMethod.Post, Server.FeedbackEndpoint)
        {
            Content = JsonContent.Create(new Dictionary<string, string>
            {
                ["kind"] = kind, ["message"] = message, ["version"] = version, ["os"] = os,
            }),
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token()) },
        };

    public async Task<bool> SendAsync(string kind, string message, string version,
        string os, CancellationToken ct = default)
    {
        // A failed request gives false, but cancellation through ct is not caught and reaches the
        // caller.
        try
        {
            using var r = await http.SendAsync(Request(kind, message, version, os), ct);
            // Only 200 counts as sent; any other status, even another 2xx, returns false.
            return r.StatusCode == System.Net.HttpStatusCode.OK;
        }
        catch (HttpRequestException) { return false; }
    }
}
