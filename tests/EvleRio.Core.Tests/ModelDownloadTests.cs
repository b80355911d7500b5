/*
 * Runs ModelDownload against a real HttpListener on a loopback port, with EVLERIO_SERVER pointed
 * at it so model URLs resolve locally. Table holds the name, size and SHA-256 of two in-memory
 * files. The served map holds the bytes the listener returns, and the asked list records each
 * request path. The constructor starts serving, and Dispose restores the variable, closes the
 * listener and deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace EvleRio.Core.Tests;

public class ModelDownloadTests : IDisposable
{
    readonly TempDir dir = new();
    readonly HttpListener listener = new();
    readonly Dictionary<string, byte[]> served = [];
    readonly List<string> asked = [];
    /// <summary>
    /// The prior value is kept so Dispose can put it back, since the environment is process-wide.
    /// </summary>
    readonly string? server = Environment.GetEnvironmentVariable("EVLERIO_SERVER");

    static readonly byte[] Tokens = Encoding.UTF8.GetBytes("<blk> 0\n▁the 1\n");
    /// <summary>
    /// The content is random but hashed once into Table, so any altered byte fails the check.
    /// </summary>
    static readonly byte[] Encoder = RandomNumberGenerator.GetBytes(300_000);
    static readonly ModelFile[] Table =
    [
        new("tokens.txt", Tokens.Length, Convert.ToHexStringLower(SHA256.HashData(Tokens))),
        new("encoder.int8.onnx", Encoder.Length, Convert.ToHexStringLower(SHA256.HashData(Encoder))),
    ];

    public ModelDownloadTests()
    {
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Environment.SetEnvironmentVariable("EVLERIO_SERVER", $"http://127.0.0.1:{port}/");
        // The serve loop runs in the background with its task discarded.
        _ = Serve();
        served["tokens.txt"] = Tokens;
        served["encoder.int8.onnx"] = Encoder;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read and released for HttpListener to
    /// take.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // After Close, GetContextAsync throws, which ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var path = context.Request.Url!.AbsolutePath;
            lock (asked) asked.Add(path);
            // Stripping the model folder prefix leaves the bare file name as the served key;
            // unknown names get 404.
            var name = path.Replace("/models/parakeet-tdt-0.6b-v3-int8/", "");
            if (served.TryGetValue(name, out var bytes))
                await context.Response.OutputStream.WriteAsync(bytes);
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVLERIO_SERVER", server);
        listener.Close();
        dir.Dispose();
    }

    sealed class Progress : IProgress<long>
    {
        public List<long> Reports { get; } = [];
        public void Report(long value) => Reports.Add(value);
    }

    Task Run(Progress progress) => new ModelDownload(new HttpClient(), dir.Path, Table).RunAsync(progress, default);

    [Fact]
    public async Task The_model_is_fetched_checked_and_put_in_place()
    {
        Assert.False(ModelDownload.IsComplete(dir.Path, Table));
        var progress = new Progress();
        await Run(progress);
        Assert.True(ModelDownload.IsComplete(dir.Path, Table));
        Assert.Equal(Encoder, File.ReadAllBytes(dir.File("encoder.int8.onnx")));
        // The last report equals the summed sizes, and the reports never decrease.
        Assert.Equal(Tokens.Length + Encoder.Length, progress.Reports[^1]);
        Assert.Equal(progress.Reports.Order(), progress.Reports);
        // Requests arrive in table order.
        Assert.Equal(["/models/parakeet-tdt-0.6b-v3-int8/tokens.txt", "/models/parakeet-tdt-0.6b-v3-int8/encoder.int8.onnx"], asked);
        // For the real file table, TotalBytes must equal the sum of its sizes.
        Assert.Equal(ModelDownload.Files.Sum(f => f.Bytes), ModelDownload.TotalBytes);
    }

    [Fact]
    public async Task A_file_already_present_is_counted_and_not_fetched_again()
    {
        // A file already in place counts toward progress at once and isn't requested.
        File.WriteAllBytes(dir.File("tokens.txt"), Tokens);
        var progress = new Progress();
        await Run(progress);
        Assert.Equal(Tokens.Length, progress.Reports[0]);
        Assert.Equal(["/models/parakeet-tdt-0.6b-v3-int8/encoder.int8.onnx"], asked);
    }

    [Fact]
    public async Task A_damaged_or_missing_file_is_refused_and_left_out()
    {
        // The last byte is replaced with 0, keeping the length but changing the content.
        served["encoder.int8.onnx"] = [.. Encoder[..^1], 0];
        var e = await Assert.ThrowsAsync<InvalidDataException>(() => Run(new Progress()));
        Assert.Contains("encoder.int8.onnx", e.Message);
        // The bad encoder isn't left in the folder; only the good tokens file stays.
        Assert.Equal(["tokens.txt"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));

        served.Remove("encoder.int8.onnx");
        // Once the encoder is removed, the listener's 404 surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Run(new Progress()));
        Assert.False(ModelDownload.IsComplete(dir.Path, Table));
        Assert.Equal(["tokens.txt"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_cancelled_download_leaves_no_model_file()
    {
        using var stop = new CancellationTokenSource();
        // Cancelling mid-encoder must throw an OperationCanceledException (ThrowsAny also accepts
        // subclasses) and leave no partial encoder.
        var run = new ModelDownload(new HttpClient(), dir.Path, Table).RunAsync(new CancelAfterTokens(stop), stop.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Equal(["tokens.txt"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));
    }

    sealed class CancelAfterTokens(CancellationTokenSource stop) : IProgress<long>
    {
        /// <summary>
        /// Progress past the tokens size means encoder bytes have begun arriving.
        /// </summary>
        public void Report(long done) { if (done > Tokens.Length) stop.Cancel(); }
    }
}
