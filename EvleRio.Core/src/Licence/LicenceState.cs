using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvleRio.Core.Licence;

/// <summary>The four ways the server answers, plus offline.</summary>
public abstract record LicenceAnswer
{
    public sealed record Active(string Token, string Status, DateTimeOffset? Until,
        bool Cancelling) : LicenceAnswer;
    public sealed record BadKey : LicenceAnswer;
    public sealed record NoPlan : LicenceAnswer;
    public sealed record TooManyDevices(int Max) : LicenceAnswer;
    public sealed record Offline(string Why) : LicenceAnswer;

    /// <summary>
    /// The first matching arm wins. So lifetime beats cancelling, and a trial or past-due notice
    /// shows even on a cancelling plan.
    /// </summary>
    public string Message => this switch
    {
        Active { Status: "lifetime" } => "Lifetime licence. Thanks for backing EvleRio.",
        Active { Status: "trialing", Until: { } d } => $"Free trial. Your first payment is on {d.LocalDateTime:d MMM yyyy}.",
        Active { Status: "trialing" } => "Free trial.",
        Active { Status: "past_due" } => "Your last payment didn't go through. Update your card in My Account to keep EvleRio running.",
        Active { Cancelling: true, Until: { } end } => $"Cancelled. EvleRio keeps working until {end.LocalDateTime:d MMM yyyy}.",
        Active { Cancelling: true } => "Cancelled.",
        Active => "Active.",
        BadKey => "That key isn't right. Copy it again from your welcome email or My Account.",
        NoPlan => "There's no active plan on this key. Pick a plan at dictation-site.example to keep going.",
        TooManyDevices { Max: var n } => $"This key is already on {n} computers. Email support@dictation-site.example and I'll free one up.",
        Offline { Why: var why } => $"Couldn't reach dictation-site.example ({why}). Check your internet and try again.",
        _ => "",
    };

    /// <summary>
    /// The body is read whatever the status, because a proxy in front of the
    /// server can answer with a page of HTML or an empty body. A body that
    /// will not parse as a JSON object is read as empty, which names the
    /// status rather than refusing to answer.
    /// </summary>
    public static LicenceAnswer FromResponse(int status, string body)
    {
        JsonObject reply;
        // Empty text throws and is read as empty, and so does literal null or an array.
        try { reply = JsonNode.Parse(body) as JsonObject ?? []; }
        catch (JsonException) { reply = []; }
        // A 200 without a non-empty string token becomes Offline, so Apply leaves the state alone.
        // "until" is in seconds, so 1.5 becomes 1,500 ms.
        return status switch
        {
            200 => reply["token"] is { } t && t.GetValueKind() == JsonValueKind.String
                       && t.GetValue<string>().Length > 0
                       ? new Active(reply["token"]!.GetValue<string>(),
                                    reply["status"]?.GetValueKind() == JsonValueKind.String
                                        ? reply["status"]!.GetValue<string>() : "active",
                                    reply["until"]?.GetValueKind() == JsonValueKind.Number
                                        ? DateTimeOffset.FromUnixTimeMilliseconds(
                                            (long)(reply["until"]!.GetValue<double>() * 1000))
                                        : null,
                                    reply["cancelling"]?.GetValueKind() == JsonValueKind.True)
                       : new Offline("no token in the reply"),
            401 => new BadKey(),
            402 => new NoPlan(),
            403 => new TooManyDevices(reply["max"]?.GetValueKind() == JsonValueKind.Number
                                          ? reply["max"]!.GetValue<int>() : 3),
            _ => new Offline($"error {status}"),
        };
    }
}

/// <summary>
/// Serialisable copy of what the client believes about its licence, so a
/// cancelled subscription stops dictation in a released build too.
/// </summary>
public sealed record LicenceState
{
    public string Key { get; set; } = "";

    /// <summary>The signed grant the server handed back. Empty when none is held.</summary>
    public string Token { get; set; } = "";

    /// <summary>
    /// The time of the last Active answer. It stays null until the first one.
    /// </summary>
    public DateTimeOffset? LastOK { get; set; }

    /// <summary>
    /// The server said no, so the stored key must not be trusted offline.
    /// A key that cannot be checked for a week stops dictation. A key the
    /// server has refused stops it now.
    /// </summary>
    public bool Refused { get; set; }

    public string Message { get; set; } = "";

    /// <summary>
    /// Needs a key, no refusal and a good answer under seven days old. A check 6.9 days ago still
    /// dictates. One exactly 7 days old does not.
    /// </summary>
    public bool CanDictate(DateTimeOffset now) =>
        Key.Length > 0 && !Refused && LastOK is { } ok &&
        (now - ok).TotalDays < Server.OfflineGraceDays;

    /// <summary>A key is checked again once the last good answer is six hours old.</summary>
    public bool DueForCheck(DateTimeOffset now) =>
        Key.Length > 0 && (LastOK is not { } ok || (now - ok).TotalHours > 6);

    public void Apply(LicenceAnswer answer, DateTimeOffset now)
    {
        // The message is replaced on every answer, Offline included, even when nothing else
        // changes.
        Message = answer.Message;
        switch (answer)
        {
            case LicenceAnswer.Active ok:
                // A good answer clears an earlier refusal, so fixing the plan restores dictation
                // at the next check.
                Token = ok.Token; LastOK = now; Refused = false;
                break;
            case LicenceAnswer.BadKey or LicenceAnswer.NoPlan or LicenceAnswer.TooManyDevices:
                // LastOK is kept, but Refused alone is enough to block CanDictate.
                Token = ""; Refused = true;
                break;
            // A network error or a rate limit tells us nothing, so nothing
            // changes and the last good answer keeps dictation working.
        }
    }
}
