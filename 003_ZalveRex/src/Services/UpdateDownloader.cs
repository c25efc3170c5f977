using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ZalveRex.Services;

public sealed class UpdateDownloader
{
    public event Action? Changed;
    private sealed class FileNotReadyException(string message) : Exception(message) { }

    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveRex", "updates");
    private static readonly int[] Backoff = { 5, 10, 20, 30, 60 };
    private const int MaxTriesWithoutProgress = 12;

    public UpdateDownloadState State { get; private set; }
    public long Received { get; private set; }
    public long Total { get; private set; }
    public double BytesPerSecond { get; private set; }
    public string? Message { get; private set; }
    public string? SetupFile { get; private set; }
    private CancellationTokenSource? _cts;
    private bool _full;

    private string DownloadUrl => (_full ? "https://daltano.net/downloads/pos-desktop" : "https://daltano.net/downloads/pos-desktop-update") + "/download";

    /// <summary>"the update" or "the full setup", whichever the current download is about.</summary>
    public string What => _full ? "the full setup" : "the update";

    private string Final(string version) => Path.Combine(Dir, $"ZalveRex-{(_full ? "Setup" : "Update")}-{version}.exe");
    private string Part(string version) => Final(version) + ".part";
    private string EtagFile(string version) => Final(version) + ".etag";

    /// <summary>
    /// Settles, before anything downloads, whether it's the small update or the full setup that's
    /// wanted. So "have it already?" and "where to resume from" are asked of the right file.
    /// </summary>
    public void Choose(bool full) => _full = full;

    public bool IsDownloaded(string version)
    {
        if (!File.Exists(Final(version))) return false;
        // Records the existing file and marks it Ready, so Install can run without a download.
        SetupFile = Final(version);
        State = UpdateDownloadState.Ready;
        return true;
    }

    public long AlreadyHave(string version) => File.Exists(Part(version)) ? new FileInfo(Part(version)).Length : 0;

    public void Cancel() => _cts?.Cancel();

    public async Task DownloadAsync(string version)
    {
        // Stops a second loop from starting while one is running or counting down. Ready, Failed
        // and Idle may start again.
        if (State is UpdateDownloadState.Downloading or UpdateDownloadState.Waiting) return;
        if (IsDownloaded(version)) { Changed?.Invoke(); return; }

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Directory.CreateDirectory(Dir);
        // The files kept are those that start with this version's final name, which includes its
        // .part and .etag, so a resume survives. Other versions and the other kind of download are
        // removed.
        ForgetOthers(version);
        int tries = 0;

        while (!ct.IsCancellationRequested)
        {
            long before = AlreadyHave(version);
            try
            {
                Set(UpdateDownloadState.Downloading);
                // False means the kept part was thrown away. Since nothing grew, that attempt adds
                // to the try count and waits like a drop.
                if (await OnceAsync(version, ct)) return;          // has reported the outcome itself
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Set(UpdateDownloadState.Idle);
                return;
            }
            catch (FileNotReadyException) when (!_full)
            {
                // An update file that isn't there goes to the full setup rather than giving up.
                _full = true;
                if (IsDownloaded(version)) { Changed?.Invoke(); return; }
                // Skips the try count: the switch itself isn't a failed attempt.
                continue;                                          // try the full setup
            }
            catch (FileNotReadyException ex)
            {
                Set(UpdateDownloadState.Failed, ex.Message);
                return;
            }
            catch (Exception)
            {
                // The connection went, or stopped: the file is still there, on disk and in the
                // bar, ready to go on from.
                // A pc that won't dial at all (DNS down, no proxy, a firewall): fail once in a few
                // seconds and redrawing the bar then won't end. Waiting longer each time, and giving up
                // once several tries in a row have had nothing back, keeps the time between redraws to a
                // minute or so and gives updating something to finish.
            }

            // Any progress starts the count again; only tries in a row that got nothing add up.
            tries = AlreadyHave(version) > before ? 1 : tries + 1;
            // With no progress at all, tries 1 to 11 each wait before the next attempt:
            // 5+10+20+30+60×7 = 485 s, about eight minutes, before the twelfth failure gives up.
            if (tries >= MaxTriesWithoutProgress)
            {
                Set(UpdateDownloadState.Failed, $"The internet isn't reaching daltano.net. {Mb(AlreadyHave(version))} is kept: Try again goes on from there.");
                return;
            }

            // tries is at least 1 here, so tries 1 waits 5 s, 2 waits 10 s, and 5 or more wait 60
            // s.
            int wait = Backoff[Math.Min(tries - 1, Backoff.Length - 1)];
            for (int s = wait; s > 0 && !ct.IsCancellationRequested; s--)
            {
                Set(UpdateDownloadState.Waiting, $"The internet dropped. {Mb(Received)} of {Mb(Total)} is kept: going on in {s} s.");
                try { await Task.Delay(1000, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        Set(UpdateDownloadState.Idle);
    }

    /// <summary>
    /// One attempt at the update, from wherever the file has got to. False means the kept part didn't
    /// match the server's file and was thrown away, so the next attempt starts again.
    /// </summary>
    private async Task<bool> OnceAsync(string version, CancellationToken ct)
    {
        string part = Part(version);
        long have = AlreadyHave(version);
        var etag = File.Exists(EtagFile(version)) ? File.ReadAllText(EtagFile(version)).Trim() : null;
        // Gzip turned off: the installer is already compressed, and the offsets asked for with `Range`
        // have to be those of the file itself.
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None };
        // HttpClient's default timeout is 100 seconds for the whole download, and the installer is about nine
        // megabytes: on a slow line or a throughput limiter it would run out as if the connection dropped. The
        // wait for a response and each read are bounded below instead, so this is off.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"ZalveRex/{UpdateNotices.Current} (Windows; update)");

        using var request = new HttpRequestMessage(HttpMethod.Get, DownloadUrl);
        // Range is only asked for when there's something kept and a tag to measure it against.
        if (have > 0 && !string.IsNullOrEmpty(etag))
        {
            request.Headers.Range = new RangeHeaderValue(have, null);
            // `Range` alone would carry on from the *new* file half-way through, which isn't the
            // file that's being carried on with. The tag says which one it's measured against.
            request.Headers.TryAddWithoutValidation("If-Range", etag);
        }

        using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
        connect.CancelAfter(TimeSpan.FromSeconds(30));            // bounds the wait for the response headers
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connect.Token);

        // 416: the part-file is already the whole file. (Or the server's copy has changed.)
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Content-Range on a 416 gives the full size. If that equals what is kept, the part is
            // complete. Anything else means the kept bytes can't be trusted, so they are deleted.
            if (response.Content.Headers.ContentRange?.Length is long size && size == have) return Finish(version, size);
            Restart(version);
            return false;
        }

        var type = response.Content.Headers.ContentType?.MediaType ?? "";
        // A 200 carrying an HTML page is treated as no file at all, so it can't be saved as the
        // installer.
        if (!response.IsSuccessStatusCode || type.Contains("html"))
            throw new FileNotReadyException("The update file isn't on daltano.net yet. Try again later.");

        bool resuming = response.StatusCode == HttpStatusCode.PartialContent;
        if (!resuming)
        {
            // A 200 answer to a range request means the server sent the whole file, either
            // ignoring Range or because If-Range no longer matched. The part is rewritten from
            // byte 0 under the new tag. With no ETag an empty tag is stored, so the next attempt
            // asks for no range.
            have = 0;
            File.WriteAllText(EtagFile(version), response.Headers.ETag?.ToString() ?? "");
        }

        long? full = response.Content.Headers.ContentRange?.Length;
        // On a 206 without Content-Range the size is the kept part plus the rest. For example, 3
        // MB kept plus a 6 MB Content-Length gives 9 MB. With no length at all Total is 0, and the
        // early-stop check is skipped.
        Total = full ?? have + (response.Content.Headers.ContentLength ?? 0);
        Received = have;
        Changed?.Invoke();

        await using var file = new FileStream(part, resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 65536);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[65536];
        var clock = Stopwatch.StartNew();
        long shownAt = 0, speedAt = 0, speedBytes = Received;

        while (true)
        {
            // Bounds each read, so a connection that stops without closing times out instead of waiting
            // forever.
            using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
            read.CancelAfter(TimeSpan.FromSeconds(60));                 // no block for 60 s means the line died, not slow
            int n = await stream.ReadAsync(buffer, read.Token);
            // A read of 0 bytes is the end of the body.
            if (n == 0) break;
            await file.WriteAsync(buffer.AsMemory(0, n), ct);
            Received += n;

            long now = clock.ElapsedMilliseconds;
            if (now - speedAt >= 2000)
            {
                double speed = (Received - speedBytes) * 1000.0 / (now - speedAt);
                // The first 2 s window is taken as it is. After that each window weighs 60%
                // against the earlier 40%, so 100 KB/s followed by 200 KB/s shows 160 KB/s.
                BytesPerSecond = BytesPerSecond == 0 ? speed : BytesPerSecond * 0.4 + speed * 0.6;
                speedAt = now;
                speedBytes = Received;
            }
            if (now - shownAt >= 300)
            {
                shownAt = now;
                await file.FlushAsync(ct);                              // so "kept" means on disk, not in a buffer
                Changed?.Invoke();
            }
        }

        // Short of what we were told is a failure, not a completion, even without an exception.
        if (Total > 0 && Received < Total) throw new IOException("The download stopped early.");

        return Finish(version, Received);
    }

    private bool Finish(string version, long size)
    {
        string final = Final(version);
        // File.Move without overwrite throws if the target exists.
        if (File.Exists(final)) File.Delete(final);
        File.Move(Part(version), final);
        TryDelete(EtagFile(version));
        Received = Total = size;
        SetupFile = final;
        Set(UpdateDownloadState.Ready);
        return true;
    }

    private void Restart(string version)
    {
        TryDelete(Part(version));
        TryDelete(EtagFile(version));
    }

    private void ForgetOthers(string version)
    {
        try
        {
            string keep = Path.GetFileName(Final(version));
            foreach (string old in Directory.GetFiles(Dir).Where(f => !Path.GetFileName(f).StartsWith(keep)))
                TryDelete(old);
        }
        catch { }
    }

    /// <summary>
    /// Null means the setup was started. Otherwise the text is a message for the user.
    /// </summary>
    public string? Install()
    {
        if (SetupFile is null || !File.Exists(SetupFile))
        {
            ErrorLog.Write("Update", new FileNotFoundException("The downloaded update is missing", SetupFile));
            return "The downloaded update isn't there any more (an antivirus may have removed it). Download it again.";
        }
        try
        {
            // UseShellExecute makes Windows ask once whether the update may change the computer. (ShellExecute
            // is what asks; UseShellExecute false opens the process straight, without asking.) In the default
            // session that question shows up fine. Over a remote program such as AnyDesk it may show only on
            // the remote computer, where it may be simplest to ask the remote program for administrator
            // rights.
            Process.Start(new ProcessStartInfo(SetupFile, "/SILENT /SUPPRESSMSGBOXES /NOCANCEL /SP- /CLOSEAPPLICATIONS") { UseShellExecute = true });
            return null;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223: the user answered No to the permission, or the prompt appeared where there was no
            // one to see it.
            return "Windows asked whether to allow the update, and it was answered No or not seen. " +
                   "Over AnyDesk or another remote program the question may show only on the computer's own screen: " +
                   "ask the remote program for administrator rights first. Then try again and press Yes.";
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Update", ex);
            return "Windows couldn't start the update (" + ex.Message + ").";
        }
    }

    private void Set(UpdateDownloadState state, string? message = null)
    {
        State = state;
        Message = message;
        Changed?.Invoke();
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Binary megabytes with at most one decimal: 1,572,864 bytes shows "1.5 MB".
    /// </summary>
    public static string Mb(long bytes) => bytes > 0 ? $"{bytes / 1048576.0:0.#} MB" : "0 MB";
}
