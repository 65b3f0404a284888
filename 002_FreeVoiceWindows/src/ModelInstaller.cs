/*
 * Downloads two model files into a directory, resuming from a ".partial" file with an HTTP Range
 * request, and reports progress through Changed. DownloadAsync first hashes any final file that
 * already exists and moves it aside if its SHA-256 does not match. It then streams each missing
 * file and checks its length, minimum size and hash, and only after that renames the partial file
 * into place. Pause cancels the linked token, and the cancellation handler marks Progress as
 * paused while the partial file stays for the next call. IsRunning and cancellation are shared
 * state that lives only for one call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace FreeVoice.Windows;

public sealed record DownloadProgress(string File, long Received, long? Total, bool Paused)
{
    /// <summary>
    /// Percent uses integer division on longs, so 52,428,800 of 104,857,600 bytes shows "50% · 50.0
    /// / 100.0 MB"; without a positive Total only the megabytes received are shown.
    /// </summary>
    public string Display => Total is > 0
        ? $"{Received * 100 / Total}% · {Received / 1048576d:F1} / {Total / 1048576d:F1} MB"
        : $"{Received / 1048576d:F1} MB";
}

public sealed class ModelInstaller : IDisposable
{
    /// <summary>
    /// The timeout is infinite so a large body is stopped only by cancellation, not by the client's
    /// default timeout.
    /// </summary>
    readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
    CancellationTokenSource? cancellation;
    public event Action? Changed;
    public bool IsRunning { get; private set; }
    public DownloadProgress? Progress { get; private set; }
    public static bool Exists(string directory) =>
        File.Exists(Path.Combine(directory, "model.int8.onnx")) && File.Exists(Path.Combine(directory, "tokens.txt"));
    /// <summary>
    /// An explicit ModelDirectory wins; otherwise a complete copy beside the executable is
    /// preferred over the store directory.
    /// </summary>
    public string Resolve(SettingsStore store, AppSettings settings) =>
        settings.ModelDirectory ??
        (Exists(Path.Combine(AppContext.BaseDirectory, "Models", "SenseVoice"))
            ? Path.Combine(AppContext.BaseDirectory, "Models", "SenseVoice")
            : Path.Combine(store.Directory, "Models", "SenseVoice"));
    public async Task DownloadAsync(string directory, CancellationToken ct = default)
    {
        // A second call made while one is running returns at once, so the two never share the
        // cancellation source or Progress.
        if (IsRunning) return;
        IsRunning = true;
        // The source is linked so that either the caller's token or Pause stops the transfer.
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = cancellation.Token;
        try
        {
            Directory.CreateDirectory(directory);
            foreach (var file in new[] { "model.int8.onnx", "tokens.txt" })
            {
                var path = Path.Combine(directory, file);
                if (!File.Exists(path)) continue;
                await using (var existing = File.OpenRead(path))
                {
                    var local = Convert.ToHexString(await SHA256.HashDataAsync(existing, token));
                    var expected = file == "tokens.txt"
                        ? "f449eb28dc567533d7fa59be34e2abca8784f771850c78a47fb731a31429a1dc"
                        : "c71f0ce00bec95b07744e116345e33d8cbbe08cef896382cf907bf4b51a2cd51";
                    // An existing file is kept only if its hash matches; a mismatch is renamed
                    // with a UTC timestamp suffix instead of deleted, so the file gets downloaded
                    // again.
                    if (!local.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    {
                        // The file is closed before the move because this stream still holds it
                        // open.
                        existing.Close();
                        File.Move(path, $"{path}.invalid-{DateTime.UtcNow:yyyyMMddHHmmss}", true);
                    }
                }
                if (File.Exists(path)) continue;
                var workingPath = path + ".partial";
                // Bytes already in the partial file become the resume offset; for example,
                // 40,000,000 bytes sends a range starting at 40000000 with no end.
                var start = File.Exists(workingPath) ? new FileInfo(workingPath).Length : 0;
                using var request = new HttpRequestMessage(HttpMethod.Get, $"https://huggingface.co/csukuangfj/sherpa-onnx-sense-voice-zh-en-ja-ko-yue-2024-07-17/resolve/2365baeacb507f821a0c8120fcee3d484dba7a07/{file}");
                if (start > 0) request.Headers.Range = new(start, null!);
                // ResponseHeadersRead lets the body stream in chunks rather than being buffered
                // whole.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    File.Delete(workingPath); // stale/corrupt range restarts this file.
                    throw new IOException("下载片段与服务器不一致，请重试");
                }
                response.EnsureSuccessStatusCode();
                // A 200 reply means the server ignored the range, so the file is rewritten from
                // zero; a 206 must start exactly at the offset, or appending would misalign the
                // data.
                var resumed = response.StatusCode == HttpStatusCode.PartialContent;
                if (resumed && response.Content.Headers.ContentRange?.From != start) throw new IOException("服务器返回了不正确的下载范围");
                if (!resumed) start = 0;
                // Content-Range length is preferred, else body length plus offset; for example, a
                // 60,000,000-byte body resumed at 40,000,000 gives 100,000,000.
                long? knownTotal = response.Content.Headers.ContentRange?.Length
                    ?? response.Content.Headers.ContentLength + start;
                await using (var output = new FileStream(workingPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    await using var source = await response.Content.ReadAsStreamAsync(token);
                    var buffer = new byte[131072];
                    var total = start;
                    while (await source.ReadAsync(buffer.AsMemory(0, 131072), token) is var count and > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, count), token);
                        total += count;
                        // Progress and Changed fire once per chunk, each at most 128 KiB.
                        Progress = new(file, total, knownTotal, false);
                        Changed?.Invoke();
                    }
                    await output.FlushAsync(token);
                    // When the size is known, a body that ends short is rejected, and the partial
                    // file remains for a later resume.
                    if (knownTotal.HasValue && total != knownTotal) throw new IOException("下载长度不完整");
                }
                token.ThrowIfCancellationRequested();
                // Minimum sizes of 10,000 bytes for tokens and 100,000,000 for the model reject
                // truncated files before hashing.
                if (new FileInfo(workingPath).Length < (file == "tokens.txt" ? 10000 : 100_000_000))
                    throw new InvalidDataException("模型文件不完整");
                var expectedHash = file == "tokens.txt" ? "f449eb28dc567533d7fa59be34e2abca8784f771850c78a47fb731a31429a1dc"
                    : "c71f0ce00bec95b07744e116345e33d8cbbe08cef896382cf907bf4b51a2cd51";
                await using (var downloaded = File.OpenRead(workingPath))
                {
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(downloaded, token));
                    // A mismatch quarantines the partial file, so the next attempt starts from
                    // zero instead of resuming bad data.
                    if (!hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        downloaded.Close();
                        File.Move(workingPath, $"{workingPath}.invalid-{DateTime.UtcNow:yyyyMMddHHmmss}", true);
                        throw new InvalidDataException("模型校验失败，已隔离损坏片段；再次点击下载即可重试");
                    }
                }
                // The rename happens only after every check, so Exists only ever sees a verified
                // file.
                File.Move(workingPath, path, true);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation from this call's source counts as a pause; any other
            // OperationCanceledException propagates.
            if (Progress != null) Progress = Progress with { Paused = true };
        }
        finally
        {
            // This runs on success, pause and error alike, so IsRunning is cleared and listeners
            // are notified in every case.
            IsRunning = false;
            cancellation.Dispose();
            cancellation = null;
            Changed?.Invoke();
        }
    }
    public void Pause() => cancellation?.Cancel();
    public void Dispose()
    {
        // Any running download is cancelled before the client is released.
        Pause();
        client.Dispose();
    }
}
