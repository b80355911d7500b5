using System.Security.Cryptography;
using EvleRio.Core.Licence;

namespace EvleRio.Core;

/// <summary>One file of the speech model, with the size and SHA-256 it must arrive with.</summary>
public sealed record ModelFile(string Name, long Bytes, string Sha256);

/// <summary>
/// Fetches the speech model (Parakeet TDT 0.6B v3, int8) from the site, checking each file
/// before it takes its real name, so a half-fetched model is never loaded.
/// </summary>
public sealed class ModelDownload
{
    public static readonly IReadOnlyList<ModelFile> Files =
    [
        new("encoder.int8.onnx", 652_184_281, "acfc2b4456377e15d04f0243af540b7fe7c992f8d898d751cf134c3a55fd2247"),
        new("decoder.int8.onnx", 11_845_275, "179e50c43d1a9de79c8a24149a2f9bac6eb5981823f2a2ed88d655b24248db4e"),
        new("joiner.int8.onnx", 6_355_277, "3164c13fc2821009440d20fcb5fdc78bff28b4db2f8d0f0b329101719c0948b3"),
        new("tokens.txt", 93_939, "d58544679ea4bc6ac563d1f545eb7d474bd6cfa467f0a6e2c1dc1c7d37e3c35d"),
    ];

    public static long TotalBytes => Files.Sum(f => f.Bytes);

    readonly HttpClient http;
    readonly string dir;
    readonly IReadOnlyList<ModelFile> files;

    public ModelDownload(HttpClient http, string dir, IReadOnlyList<ModelFile>? files = null)
    {
        this.http = http;
        this.dir = dir;
        this.files = files ?? Files;
    }

    /// <summary>Every file is in place at its listed size; the hash was checked when it arrived.</summary>
    public static bool IsComplete(string dir, IReadOnlyList<ModelFile>? files) =>
        (files ?? Files).All(f => Present(dir, f));

    static bool Present(string dir, ModelFile f) =>
        new FileInfo(Path.Combine(dir, f.Name)) is { Exists: true } info && info.Length == f.Bytes;

    /// <summary>Reports the bytes done so far, files already present included.</summary>
    public async Task RunAsync(IProgress<long> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        var done = files.Where(f => Present(dir, f)).Sum(f => f.Bytes);
        progress.Report(done);
        foreach (var f in files.Where(f => !Present(dir, f)))
        {
            var part = Path.Combine(dir, f.Name + ".part");
            try
            {
                using var reply = await http.GetAsync(new Uri(Server.ModelEndpoint, f.Name), HttpCompletionOption.ResponseHeadersRead, ct);
                reply.EnsureSuccessStatusCode();
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long got = 0;
                await using (var from = await reply.Content.ReadAsStreamAsync(ct))
                await using (var to = File.Create(part))
                {
                    var buffer = new byte[81_920];
                    for (int n; (n = await from.ReadAsync(buffer, ct)) > 0; )
                    {
                        await to.WriteAsync(buffer.AsMemory(0, n), ct);
                        hash.AppendData(buffer, 0, n);
                        got += n;
                        progress.Report(done + got);
                    }
                }
                if (got != f.Bytes || Convert.ToHexStringLower(hash.GetHashAndReset()) != f.Sha256)
                    throw new InvalidDataException($"{f.Name} arrived damaged. Try again.");
                File.Move(part, Path.Combine(dir, f.Name), true);
                done += f.Bytes;
            }
            catch
            {
                // A part file is never trusted on a later run, so nothing of a failed try is kept.
                File.Delete(part);
                throw;
            }
        }
    }
}
