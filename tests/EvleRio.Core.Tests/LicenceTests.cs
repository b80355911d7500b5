/*
 * Covers the licence path. LicenceClient posts the key and device code. LicenceAnswer.FromResponse
 * turns a status and body into an answer case. LicenceState.Apply folds each answer into the state
 * that CanDictate and DueForCheck read, and LicenceStore saves and loads that state. A fixed Now
 * keeps every time-based check exact.
 */
using System.Net;
using System.Text.Json;
using EvleRio.Core.Licence;

namespace EvleRio.Core.Tests;

public class LicenceTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task A_key_checked_with_the_server_lets_the_user_dictate()
    {
        var handler = new StubHandler(_ => StubHandler.Reply(HttpStatusCode.OK,
            """{"token":"t-1","status":"trialing","until":1767225600}"""));
        var answer = await new LicenceClient(new HttpClient(handler)).CheckAsync("  KEY-1 ", "abc123");

        var (request, body) = Assert.Single(handler.Seen);
        Assert.Equal(Server.LicenceEndpoint, request.RequestUri);
        Assert.Equal("""{"key":"KEY-1","mac":"abc123"}""", body);
        var active = Assert.IsType<LicenceAnswer.Active>(answer);
        // The "until" field is read as Unix seconds.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1767225600), active.Until);

        var state = new LicenceState { Key = "KEY-1" };
        // Applying an Active answer stores its token and allows dictation; the "trialing" status
        // picks the trial message.
        state.Apply(answer, Now);
        Assert.True(state.CanDictate(Now));
        Assert.Equal("t-1", state.Token);
        Assert.StartsWith("Free trial. Your first payment is on", state.Message);
    }

    [Fact]
    public async Task A_network_error_or_timeout_is_offline()
    {
        var failing = new StubHandler(_ => throw new HttpRequestException("no route"));
        var answer = await new LicenceClient(new HttpClient(failing)).CheckAsync("KEY", "dev");
        // Offline carries the exception message. A TaskCanceledException, which is how HttpClient
        // reports a timeout, maps to "timed out".
        Assert.Equal(new LicenceAnswer.Offline("no route"), answer);

        var slow = new StubHandler(_ => throw new TaskCanceledException());
        Assert.Equal(new LicenceAnswer.Offline("timed out"), await new LicenceClient(new HttpClient(slow)).CheckAsync("KEY", "dev"));
    }

    [Fact]
    public void Each_status_reads_as_its_answer()
    {
        // A non-string status falls back to "active" and a missing until gives null. An empty
        // token or non-JSON 200 reply is Offline, not Active.
        Assert.Equal(new LicenceAnswer.Active("t", "active", null, true),
            LicenceAnswer.FromResponse(200, """{"token":"t","cancelling":true,"status":7}"""));
        Assert.Equal(new LicenceAnswer.Offline("no token in the reply"), LicenceAnswer.FromResponse(200, """{"token":""}"""));
        Assert.Equal(new LicenceAnswer.Offline("no token in the reply"), LicenceAnswer.FromResponse(200, "<html>proxy</html>"));
        // 401 is BadKey and 402 is NoPlan whatever the body. 403 reads "max", defaulting to 3 when
        // absent, and any other code is Offline "error N".
        Assert.IsType<LicenceAnswer.BadKey>(LicenceAnswer.FromResponse(401, ""));
        Assert.IsType<LicenceAnswer.NoPlan>(LicenceAnswer.FromResponse(402, "null"));
        Assert.Equal(new LicenceAnswer.TooManyDevices(5), LicenceAnswer.FromResponse(403, """{"max":5}"""));
        Assert.Equal(new LicenceAnswer.TooManyDevices(3), LicenceAnswer.FromResponse(403, "[]"));
        Assert.Equal(new LicenceAnswer.Offline("error 429"), LicenceAnswer.FromResponse(429, "{}"));
    }

    [Fact]
    public void The_first_matching_message_wins()
    {
        // Order of precedence: lifetime beats cancelling, and cancelling beats plain active.
        Assert.Equal("Lifetime licence. Thanks for backing EvleRio.",
            new LicenceAnswer.Active("t", "lifetime", Now, true).Message);
        Assert.Equal("Cancelled.", new LicenceAnswer.Active("t", "active", null, true).Message);
        Assert.Equal("Active.", new LicenceAnswer.Active("t", "active", null, false).Message);
    }

    [Fact]
    public void A_refusal_stops_dictation_at_once_and_offline_changes_nothing_but_the_message()
    {
        var state = new LicenceState { Key = "KEY" };
        state.Apply(new LicenceAnswer.Active("t", "active", null, false), Now);
        state.Apply(new LicenceAnswer.Offline("no route"), Now.AddHours(1));
        Assert.True(state.CanDictate(Now.AddHours(1)));
        Assert.Equal("t", state.Token);
        Assert.Contains("no route", state.Message);

        state.Apply(new LicenceAnswer.TooManyDevices(3), Now.AddHours(2));
        Assert.False(state.CanDictate(Now.AddHours(2)));
        Assert.True(state.Refused);
        Assert.Equal("", state.Token);

        state.Apply(new LicenceAnswer.Active("t2", "active", null, false), Now.AddHours(3));
        Assert.True(state.CanDictate(Now.AddHours(3)));
    }

    [Fact]
    public void An_unconfirmed_licence_lapses_after_seven_days_and_is_checked_after_six_hours()
    {
        // 6.9 days since LastOK still dictates but exactly 7 does not, so the grace is strictly
        // under 7 days. A check is due only past 6 hours; a key with no LastOK is due at once,
        // with no key it is never due, and a state with no key can't dictate.
        var state = new LicenceState { Key = "KEY", LastOK = Now };
        Assert.True(state.CanDictate(Now.AddDays(6.9)));
        Assert.False(state.CanDictate(Now.AddDays(7)));
        Assert.False(state.DueForCheck(Now.AddHours(6)));
        Assert.True(state.DueForCheck(Now.AddHours(6.1)));
        Assert.True(new LicenceState { Key = "KEY" }.DueForCheck(Now));
        Assert.False(new LicenceState().DueForCheck(Now));
        Assert.False(new LicenceState { LastOK = Now }.CanDictate(Now));
    }

    [Fact]
    public void The_store_keeps_the_state_and_starts_fresh_without_a_good_file()
    {
        using var dir = new TempDir();
        // The "sub" folder doesn't exist yet, so Load must cope with a missing path and Save must
        // create it.
        var path = Path.Combine(dir.Path, "sub", "licence.json");
        Assert.Equal(new LicenceState(), LicenceStore.Load(path));
        var state = new LicenceState { Key = "KEY", Token = "t", LastOK = Now, Refused = true, Message = "m" };
        LicenceStore.Save(state, path);
        // Record equality compares every field, so all five survive the round trip.
        Assert.Equal(state, LicenceStore.Load(path));
        // Corrupt JSON loads as a fresh state rather than throwing.
        File.WriteAllText(path, "{ broken");
        Assert.Equal(new LicenceState(), LicenceStore.Load(path));
    }

    [Fact]
    public void The_device_code_is_a_short_stable_hash()
    {
        Assert.Equal(DeviceCode.From("machine-1"), DeviceCode.From("machine-1"));
        Assert.NotEqual(DeviceCode.From("machine-1"), DeviceCode.From("machine-2"));
        // The code is 12 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{12}$", DeviceCode.From("machine-1"));
    }
}
