using System.Net;
using EvleRio.Core;

// Some tests point EVLERIO_SERVER at a local server, and the process has one environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvleRio.Core.Tests;

/// <summary>Answers HTTP requests in-process, keeping each request and its body.</summary>
sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Seen.Add((request, body));
        return answer(request);
    }

    public static HttpResponseMessage Reply(HttpStatusCode status, string body = "") =>
        new(status) { Content = new StringContent(body) };
}

/// <summary>A cleaner whose reply the test writes, counting the calls.</summary>
sealed class FakeCleaner(Func<string, CancellationToken, Task<string>> reply) : IServerCleaner
{
    public List<(string Text, string Style, IReadOnlyList<string> Vocabulary)> Calls { get; } = [];

    public Task<string> CleanAsync(string text, string style, IReadOnlyList<string> vocabulary, CancellationToken ct)
    {
        Calls.Add((text, style, vocabulary));
        return reply(text, ct);
    }
}

/// <summary>A folder under the temp path that is deleted after the test.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("evlerio-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, true);
}
