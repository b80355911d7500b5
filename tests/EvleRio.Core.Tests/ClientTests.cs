/*
 * Tests ServerCleaner and FeedbackClient through StubHandler, which answers in-process and records
 * each request with its body, so no network is used. The assertions pin the endpoint, the bearer
 * header, the exact JSON body and how failures come back: the cleaner throws CleanException, and
 * feedback returns false.
 */
using System.Net;
using EvleRio.Core.Licence;

namespace EvleRio.Core.Tests;

public class ClientTests
{
    [Fact]
    public async Task The_server_cleaner_posts_the_text_with_the_current_token()
    {
        var token = "t-1";
        var handler = new StubHandler(_ => StubHandler.Reply(HttpStatusCode.OK, """{"text":"Clean text."}"""));
        var cleaner = new ServerCleaner(new HttpClient(handler), () => token);
        Assert.Equal("Clean text.", await cleaner.CleanAsync("clean text", "email", ["EvleRio"], default));
        token = "t-2";
        await cleaner.CleanAsync("again", "", [], default);

        // Seen keeps requests in send order, so index 0 is the first call.
        var (request, body) = handler.Seen[0];
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal(Server.CleanEndpoint, request.RequestUri);
        Assert.Equal("Bearer t-1", request.Headers.Authorization?.ToString());
        // An exact string match makes key order, key casing and array form part of the contract.
        Assert.Equal("""{"text":"clean text","style":"email","vocabulary":["EvleRio"]}""", body);
        Assert.Equal("Bearer t-2", handler.Seen[1].Request.Headers.Authorization?.ToString());
    }

    [Fact]
    public async Task A_bad_status_or_a_reply_without_text_is_a_clean_exception()
    {
        // A 401 fails even with a valid body, while a non-string "text" and a non-JSON reply give
        // the same message, so the status is judged first and then "text" must be a JSON string.
        foreach (var (status, body, message) in new[]
        {
            (HttpStatusCode.Unauthorized, """{"text":"x"}""", "server error 401"),
            (HttpStatusCode.OK, """{"text":5}""", "no text in the reply"),
            (HttpStatusCode.OK, "not json", "no text in the reply"),
        })
        {
            var cleaner = new ServerCleaner(new HttpClient(new StubHandler(_ => StubHandler.Reply(status, body))), () => "t");
            var e = await Assert.ThrowsAsync<CleanException>(() => cleaner.CleanAsync("x", "", [], default));
            Assert.Equal(message, e.Message);
        }
    }

    [Fact]
    public void The_vocabulary_puts_heard_terms_first_and_caps_the_count()
    {
        string[] terms = ["Alpha", "Kubernetes", "Beta", "EvleRio"];
        // Worked example with a cap of 3: Kubernetes and EvleRio occur in the heard text (case
        // ignored) and lead in term-list order, not heard order; Alpha fills the last slot and
        // Beta is dropped.
        Assert.Equal(["Kubernetes", "EvleRio", "Alpha"], ServerCleaner.Vocabulary("evlerio on kubernetes", terms, 3));
    }

    [Fact]
    public async Task Feedback_is_sent_with_the_token_and_only_200_counts()
    {
        var status = HttpStatusCode.OK;
        var handler = new StubHandler(_ => StubHandler.Reply(status));
        var feedback = new FeedbackClient(new HttpClient(handler), () => "t-1");
        Assert.True(await feedback.SendAsync("bug", "it broke", "1.0.0", "Windows 11"));
        var (request, body) = Assert.Single(handler.Seen);
        Assert.Equal(Server.FeedbackEndpoint, request.RequestUri);
        Assert.Equal("Bearer t-1", request.Headers.Authorization?.ToString());
        Assert.Equal("""{"kind":"bug","message":"it broke","version":"1.0.0","os":"Windows 11"}""", body);

        // The status is captured by the handler lambda, so the next reply is 204; a success code
        // that isn't 200 still gives false.
        status = HttpStatusCode.NoContent;
        Assert.False(await feedback.SendAsync("bug", "m", "v", "os"));
        // A thrown HttpRequestException becomes false instead of escaping.
        var offline = new FeedbackClient(new HttpClient(new StubHandler(_ => throw new HttpRequestException("down"))), () => "t");
        Assert.False(await offline.SendAsync("bug", "m", "v", "os"));
    }
}
