namespace DpsMeter.Desktop.Services.Updates;

/// <summary>
/// Runs one check at a time and offers what it finds. The offer runs inside the check, so while a
/// prompt, download or install is pending every other check returns null at once. A poll offers a
/// given version once; a check the user asked for offers it again.
/// </summary>
public sealed class UpdateMonitor
{
    private readonly Func<CancellationToken, Task<UpdateCheckResult>> check;
    private readonly Func<UpdateManifest, CancellationToken, Task> offer;
    private int busy;
    private long offeredVersion;

    public UpdateMonitor(
        Func<CancellationToken, Task<UpdateCheckResult>> check,
        Func<UpdateManifest, CancellationToken, Task> offer)
    {
        this.check = check;
        this.offer = offer;
    }

    public TimeSpan CheckInterval { get; } = TimeSpan.FromHours(1);

    public Task PollAsync(CancellationToken token) => RunAsync(false, token);

    public Task<UpdateCheckResult?> CheckNowAsync(CancellationToken token) => RunAsync(true, token);

    private async Task<UpdateCheckResult?> RunAsync(bool requested, CancellationToken token)
    {
        if (Interlocked.Exchange(ref busy, 1) != 0)
        {
            return null;
        }

        try
        {
            UpdateCheckResult result = await check(token).ConfigureAwait(false);
            if (result is { Status: UpdateCheckStatus.Available, Manifest: { } manifest }
                && (requested || manifest.Version > offeredVersion))
            {
                offeredVersion = manifest.Version;
                await offer(manifest, token).ConfigureAwait(false);
            }

            return result;
        }
        finally
        {
            Volatile.Write(ref busy, 0);
        }
    }
}
