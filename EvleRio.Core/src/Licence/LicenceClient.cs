using System.Net.Http.Json;

namespace EvleRio.Core.Licence;

/// <summary>
/// Asks the licence server what a licence key means. Offline, or any answer we
/// do not understand, is <see cref="LicenceAnswer.Offline"/>; the caller
/// decides what that costs, which in practice is that nothing changes.
/// </summary>
public sealed class LicenceClient
{
    readonly HttpClient http;

    public LicenceClient(HttpClient http) => this.http = http;

    /// <summary>
    /// The request a licence check sends. Pulled out as its own step so the
    /// payload can be checked without waiting on the network.
    /// </summary>
    public static HttpRequestMessage Request(string key, string device,
        Uri? endpoint = null) =>
        new(HttpMethod.Post, endpoint ?? Server.LicenceEndpoint)
        {
            Content = JsonContent.Create(new Dictionary<string, string>
            {
                ["key"] = key.Trim(),
                ["mac"] = device,
            }),
        };

    /// <summary>
    /// Network failures and timeouts come back as Offline rather than throwing.
    /// </summary>
    public async Task<LicenceAnswer> CheckAsync(string key, string device,
        CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10 s limit is linked to the caller's token, so either one stops the request.
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var resp = await http.SendAsync(Request(key, device), cts.Token);
            var status = (int)resp.StatusCode;
            // The body is read under the same token, so the limit covers the whole exchange, not
            // just the headers.
            var body = await resp.Content.ReadAsStringAsync(cts.Token);
            return LicenceAnswer.FromResponse(status, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new LicenceAnswer.Offline(ex is TaskCanceledException ? "timed out" : ex.Message);
        }
    }
}
