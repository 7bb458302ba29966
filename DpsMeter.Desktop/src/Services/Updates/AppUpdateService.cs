/*
 * Runs update checks both in the background and on demand, then offers, downloads and installs an
 * update through the UI. Start launches a polling loop after a short delay. CheckNowAsync runs an
 * explicit check and tells the user about any result that is not an available update. Both paths
 * go through UpdateMonitor, which is built with the client's check and OfferAndInstallAsync as
 * callbacks. The offer step asks the user and stages the files. It then waits until the app has
 * been idle long enough before it launches the installer helper and exits. An active-operation
 * counter delays disposal of the client and the token source until the last running operation
 * ends.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Threading;
using DpsMeter.Capture;
using UiApplication = System.Windows.Application;

namespace DpsMeter.Desktop.Services.Updates;

public sealed class AppUpdateService : IDisposable
{
    private readonly AppCoordinator app;
    private readonly string dataRoot;
    private readonly Dispatcher dispatcher;
    private readonly UpdateClient client;
    private readonly UpdateMonitor monitor;
    /// <summary>
    /// Cancelled by Dispose, and observed by every loop, delay and dispatcher call. Only
    /// DisposeResources disposes it.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The polling loop. It is assigned once, so later calls to Start do nothing.
    /// </summary>
    private Task? work;
    private int disposed;
    private int resourcesDisposed;
    /// <summary>
    /// Counts the Start loop and each CheckNowAsync call still in flight. The client and the token
    /// source stay alive until the count reaches zero after Dispose.
    /// </summary>
    private int activeOperations;

    public AppUpdateService(AppCoordinator app, string dataRoot, Dispatcher dispatcher)
        : this(app, dataRoot, dispatcher, new UpdateClient(UpdateBuild.Current))
    {
    }

    internal AppUpdateService(
        AppCoordinator app,
        string dataRoot,
        Dispatcher dispatcher,
        UpdateClient client)
    {
        this.app = app;
        this.dataRoot = dataRoot;
        this.dispatcher = dispatcher;
        this.client = client;
        monitor = new UpdateMonitor(client.CheckAsync, OfferAndInstallAsync);
    }

    public void Start()
    {
        // Ignore the automatic service outside the distributed executable. `dotnet test`
        // executes an attached assembly as `dotnet <app>.dll`; treating that process as an
        // update candidate would download artifacts into the repository's test output.
        if (Volatile.Read(ref disposed) != 0 || string.Equals(
            Path.GetFileName(Environment.ProcessPath),
            "dotnet.exe",
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The operation begun here is ended in RunAsync's finally block, not in Start.
        if (work is null && TryBeginOperation())
        {
            work = RunAsync(stop.Token);
        }
    }

    public async Task CheckNowAsync()
    {
        // After Dispose this returns at once without checking.
        if (!TryBeginOperation())
        {
            return;
        }

        try
        {
            UpdateCheckResult? outcome;
            try
            {
                outcome = await monitor.CheckNowAsync(stop.Token).ConfigureAwait(false);
                // A null outcome, or any status other than Available, is shown to the user. A null
                // outcome gets the fallback message saying a check or update is already in
                // progress.
                if (outcome?.Status is not UpdateCheckStatus.Available)
                {
                    await dispatcher.InvokeAsync(
                                () => Views.UpdatePromptWindow.Notify(app, outcome?.Message ??
                                        "Une vérification ou une mise à jour est déjà en cours."),
                                DispatcherPriority.Background, stop.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // Cancellations not caused by shutdown also land here and are reported. During
                // shutdown, nothing is shown.
                if (!stop.IsCancellationRequested)
                {
                    await dispatcher.InvokeAsync(
                        () => Views.UpdatePromptWindow.Notify(app, "La vérification des mises à jour est momentanément indisponible."),
                        DispatcherPriority.Background, stop.Token);
                }
            }
        }
        finally
        {
            // Runs on every path, including early returns, so each begun operation is ended
            // exactly once.
            EndOperation();
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            // Short delay before the first poll.
            await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                long checkedAt = Stopwatch.GetTimestamp();
                try
                {
                    await monitor.PollAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only shutdown cancellation leaves the loop. Other errors, including
                    // cancellations not raised by this token, are swallowed so that polling
                    // continues.
                    throw;
                }
                catch (Exception)
                {
                    // Stay quiet and keep the monitor alive for an explicit or later check.
                }

                // The interval counts from the start of the poll. For example, a poll that takes 2
                // min against a 5 min interval waits 3 min more. A poll longer than the interval
                // starts the next one immediately.
                TimeSpan remaining = monitor.CheckInterval - Stopwatch.GetElapsedTime(checkedAt);
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            // Ends the operation begun in Start. If Dispose already ran, this is where resources
            // get released.
            EndOperation();
        }
    }

    private async Task OfferAndInstallAsync(UpdateManifest manifest, CancellationToken token)
    {
        try
        {
            // InvokeAsync yields the task returned by AskAsync. The inner await gets that task
            // from the UI thread, and the outer await waits for the user's answer.
            bool approved = await (await dispatcher.InvokeAsync(
                () => Views.UpdatePromptWindow.AskAsync(app, token),
                DispatcherPriority.Background, token)).ConfigureAwait(false);
            if (!approved)
            {
                return;
            }

            await dispatcher.InvokeAsync(
                () => Views.UpdatePromptWindow.Notify(app, "Téléchargement de la mise à jour…"),
                DispatcherPriority.Background, token);
            // Files are staged under updates\staged inside the data root.
            StagedUpdate prepared = await client.StageAsync(
                    manifest,
                    Path.Combine(dataRoot, "updates", "staged"),
                    token)
                .ConfigureAwait(false);
            // Completes only once the helper has launched, or when the token ends the wait.
            await InstallWhenIdleAsync(prepared, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // A download timeout, or another cancellation not from the token, ended the offer. Stay
            // quiet; the current process is still at a safe point and explicit checks report occupation.
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or HttpRequestException or UnauthorizedAccessException or TimeoutException)
        {
            // Download and verification failures are environmental. Do not start the
            // helper, do not restart the application, and do not retry in a hot loop.
            await dispatcher.InvokeAsync(
                    () => Views.UpdatePromptWindow.Notify(app, "La mise à jour n’a pas pu être installée. Réessaie avec Rechercher une mise à jour."),
                    DispatcherPriority.Background, token);
        }
    }

    /// <summary>
    /// Samples the app state on the UI thread about once a second. It installs only after a full
    /// minute in which no sample was busy and, if a game session is detected, a local player was
    /// known. Example: busy at t=0 s and free afterwards means the first ready sample comes at t≥60
    /// s.
    /// </summary>
    private async Task InstallWhenIdleAsync(StagedUpdate update, CancellationToken token)
    {
        // Starts at the current time, so even an app that is already idle waits the full minute.
        var lastBusy = DateTimeOffset.UtcNow;
        while (!token.IsCancellationRequested)
        {
            bool ready = await dispatcher.InvokeAsync(() =>
            {
                // Exiting or demo sessions never install, but the loop keeps waiting rather than
                // giving up.
                if (app.IsExiting || app.Session.IsDemo)
                {
                    return false;
                }

                bool busy = !CanRestart();
                // A non-null game fingerprint with no local player yet counts as busy, and
                // restarts the grace period.
                bool gameWithoutLocalPlayer = app.Session.WorldSnapshot.LocalPlayerId is null
                    && GameSessionFingerprint.Read() is not null;
                if (busy || gameWithoutLocalPlayer)
                {
                    lastBusy = DateTimeOffset.UtcNow;
                }

                var idleGrace = TimeSpan.FromMinutes(1);
                return !busy && !gameWithoutLocalPlayer && DateTimeOffset.UtcNow - lastBusy >= idleGrace;
            }, DispatcherPriority.Background, token);

            if (ready)
            {
                // The user may interact after the ready sample but before the
                // helper starts. Check once more on the UI thread; if a modal or
                // analysis window opened, continue waiting instead of replacing automatically.
                bool launched = await dispatcher.InvokeAsync(() =>
                {
                    if (!CanRestart())
                    {
                        return false;
                    }

                    // The helper receives this process's id and path, the data root and the
                    // current display filter.
                    using var helper = UpdateInstaller.Launch(
                        update,
                        Environment.ProcessId,
                        Environment.ProcessPath,
                        dataRoot,
                        app.Session.Settings.DisplayFilter);
                    if (!CanRestart())
                    {
                        // The helper would wait for this process to exit: it is stopped, so no
                        // second helper runs beside it when the loop launches again.
                        helper.Kill();
                        return false;
                    }

                    // The app exits right after the launch, and returning true ends the wait loop.
                    app.Exit();
                    return true;
                }, DispatcherPriority.Background, token);
                if (launched)
                {
                    return;
                }

                // If the final check refused, the one-minute grace period starts again.
                lastBusy = DateTimeOffset.UtcNow;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True only when the app is not exiting, the session is not a demo and allows a restart, and
    /// none of the settings, history, companion or detail windows is visible. A null view counts as
    /// not visible.
    /// </summary>
    private bool CanRestart() =>
        !app.IsExiting
        && !app.Session.IsDemo
        && app.Session.CanRestartForUpdate()
        && app.SettingsView is not { IsVisible: true }
        && app.HistoryView is not { IsVisible: true }
        && app.Companion.View is not { IsVisible: true }
        && !app.Detail.IsVisible;

    /// <summary>
    /// Cancels at once. The client and the token source are disposed here only if no operation is
    /// running; otherwise the last EndOperation disposes them.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        stop.Cancel();
        if (Volatile.Read(ref activeOperations) == 0)
        {
            DisposeResources();
        }
    }

    private bool TryBeginOperation()
    {
        // Incrementing before reading the flag means one of two things happens. Either Dispose
        // sees a nonzero count and leaves the release to EndOperation, or this call sees the flag
        // set and backs out.
        Interlocked.Increment(ref activeOperations);
        if (Volatile.Read(ref disposed) == 0)
        {
            return true;
        }

        EndOperation();
        return false;
    }

    private void EndOperation()
    {
        // The last operation to finish after Dispose performs the release.
        if (Interlocked.Decrement(ref activeOperations) == 0 && Volatile.Read(ref disposed) != 0)
        {
            DisposeResources();
        }
    }

    private void DisposeResources()
    {
        // Dispose and EndOperation can both reach this point; the exchange lets only one of them
        // release.
        if (Interlocked.Exchange(ref resourcesDisposed, 1) != 0)
        {
            return;
        }

        client.Dispose();
        stop.Dispose();
    }
}
