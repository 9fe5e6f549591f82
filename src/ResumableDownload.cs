using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace MetalLauncher;

/// <summary>The actual byte moving for the resumable launcher download.</summary>
internal static class ResumableDownload
{
    /// <summary>Max gap allowed between bytes before the connection is treated as dead.</summary>
    internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(45);

    /// <summary>How long to wait between connection attempts, so a dead network isn't hammered.</summary>
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    // Consecutive reconnections without progress before giving up. One
    // drop in a gigabyte download is noise; five in a row is a dead network.
    private const int AttemptsWithoutProgress = 5;

    // A restart only earns a fresh budget when the session got this far —
    // otherwise a proxy that reconnects and dies immediately would loop forever.
    private const long ProgressBytes = 64 * 1024;

    public static async Task FetchAsync(HttpClient http, Uri uri, string destination,
        long expectedSize, string label, Action<long>? reportBytes, CancellationToken cancellationToken)
    {
        long have = ExistingBytes(destination, expectedSize);
        // A zero-byte file still has to exist on disk, so an absent file with expectedSize 0 is
        // created empty.
        if (have == expectedSize)
        {
            if (!File.Exists(destination)) File.Create(destination).Dispose();
            reportBytes?.Invoke(have);
            return;
        }

        int attemptsLeft = AttemptsWithoutProgress;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long before = have;
            Exception? failure = null;
            try
            {
                have = await FetchOnceAsync(http, uri, destination, expectedSize, label,
                    have, reportBytes, cancellationToken);
            }
            catch (Exception e) when (IsRetryable(e, cancellationToken))
            {
                failure = e;
                // After a failure, resume from what actually reached disk, not from the in-memory
                // count.
                have = ExistingBytes(destination, expectedSize);
            }

            if (have == expectedSize) return;

            // Progress of at least 64 KB restores the full budget. For example, a 100 KB session
            // resets it to 5, while a 10 KB session uses one attempt.
            attemptsLeft = have - before >= ProgressBytes
                ? AttemptsWithoutProgress
                : attemptsLeft - 1;
            if (attemptsLeft <= 0)
                throw new HttpRequestException(
                    "the connection kept failing while downloading " + label, failure);

            // The user's token also cuts the pause short.
            await Task.Delay(RetryDelay, cancellationToken);
            failure = null;
        }
    }

    /// <summary>Bytes already on disk to resume from. A file bigger than the
    /// announced one is leftover garbage, not a file to top up.</summary>
    private static long ExistingBytes(string destination, long expectedSize)
    {
        FileInfo partial = new(destination);
        if (!partial.Exists) return 0L;
        // A file exactly the announced size counts as complete, and the caller returns without a
        // request.
        if (partial.Length <= expectedSize) return partial.Length;
        try { partial.Delete(); } catch { }
        return 0L;
    }

    private static async Task<long> FetchOnceAsync(HttpClient http, Uri uri,
        string destination, long expectedSize, string label, long offset,
        Action<long>? reportBytes, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);

        using HttpResponseMessage response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // A server that ignores Range answers 200 with the whole file, so the download restarts
        // from zero and Create truncates the partial file.
        bool resumed = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (resumed && response.Content.Headers.ContentRange?.From is long from
            && from != offset)
            throw new InvalidDataException("unexpected resume offset for " + label);
        if (!resumed) offset = 0;

        // For a 206 response, ContentLength is only the remainder. For example, offset 300 plus
        // 700 must equal 1000.
        if (response.Content.Headers.ContentLength is long remaining
            && offset + remaining != expectedSize)
            throw new InvalidDataException("size mismatch for " + label);

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using FileStream target = OpenDestination(destination, resumed, offset);
        using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        byte[] buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
        try
        {
            while (true)
            {
                // Linked and re-armed per read: the user's cancellation still
                // tears the download down, but the timer only fires when the
                // peer goes silent for a whole stall period.
                stall.CancelAfter(StallTimeout);
                // When the stall timer fires, this throws OperationCanceledException while the
                // user token is still live, and IsRetryable then treats it as a reconnectable
                // drop.
                int read = await source.ReadAsync(buffer.AsMemory(), stall.Token);
                if (read <= 0) break;

                offset += read;
                // The check comes before the write, so the file never grows past expectedSize.
                if (offset > expectedSize)
                    throw new InvalidDataException("download is larger than expected: " + label);

                try
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new UpdateStorageException(destination, e);
                }
                // The reported value is the running total, not the chunk size.
                reportBytes?.Invoke(offset);
            }

            try
            {
                await target.FlushAsync(cancellationToken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new UpdateStorageException(destination, e);
            }
            return offset;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static FileStream OpenDestination(string destination, bool resumed, long offset)
    {
        try
        {
            // In Append mode the position must stay at the end, which offset matches when
            // resuming.
            return new FileStream(destination,
                resumed ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true)
            { Position = offset };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new UpdateStorageException(destination, e);
        }
    }

    // Network drops and read stalls are transient, and the reconnect budget
    // keeps them bounded. Disk faults are not: retrying can only repeat them.
    private static bool IsRetryable(Exception exception, CancellationToken userToken) =>
        exception switch
        {
            UpdateStorageException => false,
            OperationCanceledException => !userToken.IsCancellationRequested,
            HttpRequestException or IOException => true,
            _ => false,
        };
}
