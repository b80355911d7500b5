namespace EvleRio.Core.Licence;

/// <summary>The one place the client knows where the site lives.</summary>
public static class Server
{
    /// <summary>
    /// A licence the server has not confirmed for this many days stops dictation.
    /// </summary>
    public const double OfflineGraceDays = 7;

    /// <summary>
    /// EVLERIO_SERVER replaces the site. It is read on every access, so each endpoint follows the
    /// current value.
    /// </summary>
    public static Uri Site =>
        new(Environment.GetEnvironmentVariable("EVLERIO_SERVER") ?? "https://dictation-site.example");

    public static Uri LicenceEndpoint => new(Site, "api/license");
    public static Uri CleanEndpoint => new(Site, "api/clean");
    public static Uri FeedbackEndpoint => new(Site, "api/feedback");
    public static Uri ModelEndpoint => new(Site, "models/parakeet-tdt-0.6b-v3-int8/");
}
