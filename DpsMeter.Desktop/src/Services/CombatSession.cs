/*
 * Turns a live packet capture, a capture-file replay, a demo scenario or a stored history combat
 * into one combat snapshot and status for the UI. Capture callbacks run off the UI thread: combat
 * events and metadata go into a bounded queue, while status and data-loss messages are marshalled
 * to the dispatcher. A 200 ms dispatcher timer drains the queue and feeds, in order, the world
 * state, familiar progress, abyss-point farm and combat engine, then applies rules that end an
 * encounter. Refresh then rebuilds identity-enriched snapshots and raises Changed. The
 * acceptEvents flag and the generation counter keep a stopped or replaced capture from leaking
 * into the next one, and completed fights are saved in the background as tracked tasks.
 */
using System.IO;
using DpsMeter.Capture;
using DpsMeter.Core.Demo;
using DpsMeter.Core.Engine;
using DpsMeter.Core.Models;
using DpsMeter.Core.State;
using DpsMeter.Core.Storage;
using System.Linq;
using System.Windows.Threading;

namespace DpsMeter.Desktop.Services;

public sealed class CombatSession : IDisposable
{
    /// <summary>
    /// Read only for abyss-farm snapshots and resets. It is the same clock the constructor gives
    /// LiveCombatClock, so tests can drive both with one TimeProvider.
    /// </summary>
    private readonly TimeProvider abyssFarmClock;
    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer timer;
    public GameWorldState World { get; } = new();
    private readonly NpcapCaptureService capture;
    /// <summary>
    /// No idle timeout is passed. Fights in this class are closed through engine.Tick, explicit
    /// Finish calls from stop, reset and replay, and the player-exit, party-defeat and
    /// hostile-death rules below.
    /// </summary>
    private readonly CombatEngine engine = new(idleTimeout: null, maximumStoredEvents: 200_000, startOnHealing: false);
    private readonly AbyssPointFarmState abyssFarm = new();
    private readonly FamiliarProgressState familiarProgress = new();
    /// <summary>
    /// Static and lazy: the catalog loads once, on the first FamiliarTarget read that gets past its
    /// capture and profile checks, and every session shares it.
    /// </summary>
    private static readonly Lazy<FamiliarCatalog> familiarsCatalog = new(FamiliarCatalog.LoadDefaultGlobal);
    private readonly LiveCombatClock liveCombatClock;
    /// <summary>
    /// The hand-off between capture threads and the dispatcher. Events and metadata share one
    /// queue, so their relative order survives. Overflow is not handled at enqueue time;
    /// DrainCaptureEvents reports any rise in DroppedCount.
    /// </summary>
    private readonly CaptureEventBuffer<CaptureObservation> captureEvents = new(capacity: 100_000);
    /// <summary>
    /// Summon actor id mapped to owner id, always updated together with summonObservedAt. Scene
    /// boundaries prune these entries and their count is capped at 16,000.
    /// </summary>
    private readonly Dictionary<int, int> summonOwners = [];
    private readonly Dictionary<int, DateTimeOffset> summonObservedAt = [];
    /// <summary>
    /// Guards pendingHistorySaves. The set is changed on the dispatcher in HandleCombatCompleted,
    /// and on a thread-pool thread when a save's continuation removes it.
    /// </summary>
    private readonly object historySaveGate = new();
    private readonly HashSet<Task> pendingHistorySaves = [];
    /// <summary>
    /// World identities frozen when the engine completed a fight, keyed by that fight's id. A
    /// finished snapshot keeps showing the names and classes of its own participants after later
    /// traffic changes World.
    /// </summary>
    private (Guid Id, GameWorldSnapshot World)? completedWorld;
    private HistoryPreview? historyPreview;
    /// <summary>
    /// liveSnapshot and liveStatus always hold the live values. Snapshot and Status may be
    /// overridden by a history preview, and EndHistoryPreview restores them from these two fields.
    /// </summary>
    private CombatSnapshot liveSnapshot;
    private string liveStatus = "Capture passive · prête à démarrer";
    private bool liveIsDemo;
    /// <summary>
    /// These two timestamps are compared to decide whether the bootstrap cache still describes the
    /// current scene: the local player must be confirmed at or after the last scene boundary.
    /// </summary>
    private DateTimeOffset lastSceneBoundary;
    private DateTimeOffset lastLocalConfirmedAt;
    private readonly SessionBootstrapCache? bootstrapCache;
    private CombatEvent? selectedAttack;
    private int primaryOpponentId;
    /// <summary>
    /// An int so it can be read and written with Volatile across threads. The value 0 makes the
    /// capture callbacks drop data and makes Tick skip draining.
    /// </summary>
    private int acceptEvents;
    /// <summary>
    /// The last DroppedCount already reported, so each rise in drops marks data loss once rather
    /// than on every drain.
    /// </summary>
    private long reportedDrops;
    /// <summary>
    /// Incremented only by StopCapture. DispatchCaptureUpdate compares it to discard updates queued
    /// by an earlier capture.
    /// </summary>
    private long generation;
    private CancellationTokenSource? work;
    /// <summary>
    /// Timed demo playback state. It is non-null only between RunDemo and the Tick that consumes
    /// the last event, or until StopCapture clears it.
    /// </summary>
    private IReadOnlyList<CombatEvent>? demo;
    private DateTimeOffset demoStart;
    private int demoIndex;
    public event Action? Changed;
    /// <summary>
    /// Computed on every read at the clock's current time, so time-based values advance even
    /// without new gains.
    /// </summary>
    public AbyssPointFarmSnapshot AbyssFarm => abyssFarm.GetSnapshot(abyssFarmClock.GetUtcNow());
    /// <summary>
    /// Replays never count: ReplayCaptureAsync does not set IsCapturing. Demos are excluded by
    /// liveIsDemo, and any profile other than Global is excluded. Options() is rebuilt from
    /// Settings on each check, so a settings change takes effect at once.
    /// </summary>
    private bool TracksLiveAbyssPoints => IsCapturing && !liveIsDemo && Options().Profile == PacketProfile.Global;

    /// <summary>Starts a new visible Chaine de Faille observation at this exact moment.</summary>
    public void ResetAbyssFarm()
    {
        // Restarts at the current clock time and notifies listeners, so the UI shows the emptied
        // farm immediately.
        abyssFarm.ResetFarm(abyssFarmClock.GetUtcNow());
        Changed?.Invoke();
    }

    /// <summary>Observes confirmed Global gains only during a passive live Global capture.</summary>
    private void ObserveAbyssFarm(GameMetadata metadata)
    {
        if (!TracksLiveAbyssPoints)
            return;
        abyssFarm.Ingest(metadata);
    }

    /// <summary>Marks possibly lost capture data during a passive live Global capture.</summary>
    private void MarkAbyssFarmDataLoss()
    {
        if (!TracksLiveAbyssPoints)
            return;
        abyssFarm.MarkDataLoss();
    }
    public JsonRepository Repository { get; }
    public AppSettings Settings { get; private set; }
    public GameWorldSnapshot WorldSnapshot { get; private set; }
    /// <summary>
    /// A history preview shows the world rebuilt from its archived events. Otherwise
    /// ResolvePresentationWorld picks the frozen world of a finished fight or the current world.
    /// </summary>
    public GameWorldSnapshot PresentationWorldSnapshot => historyPreview?.World ?? ResolvePresentationWorld(Snapshot);
    public bool IsViewingHistory => historyPreview is not null;
    /// <summary>
    /// While previewing, Snapshot is the archived combat, so live activity has to be read from
    /// liveSnapshot.
    /// </summary>
    public bool IsLiveCombatActive => IsViewingHistory ? liveSnapshot.IsActive : Snapshot.IsActive;
    public CombatSnapshot Snapshot { get; private set; }
    /// <summary>
    /// The getter reports the previewed combat's demo flag during a preview, but the setter only
    /// ever changes the live flag.
    /// </summary>
    public bool IsDemo { get => historyPreview?.IsDemo ?? liveIsDemo; private set => liveIsDemo = value; }
    public bool IsCapturing { get; private set; }
    public string Status { get; private set; } = "Capture passive · prête à démarrer";
    public bool NpcapMissing { get; private set; }

    /// <summary>
    /// Builds the capture service with the four callbacks and subscribes to engine completion. It
    /// takes initial snapshots so Snapshot and WorldSnapshot are never null. It then creates the
    /// dispatcher timer, whose constructor with a callback starts it, so Tick runs every 200 ms
    /// from construction until Dispose.
    /// </summary>
    public CombatSession(
        AppSettings settings,
        JsonRepository repository,
        Dispatcher dispatcher,
        SessionBootstrapCache? bootstrapCache = null,
        TimeProvider? clock = null)
    {
        Settings = settings;
        Repository = repository;
        this.dispatcher = dispatcher;
        this.bootstrapCache = bootstrapCache;
        abyssFarmClock = clock ?? TimeProvider.System;
        liveCombatClock = new LiveCombatClock(clock ?? TimeProvider.System);
        capture = new NpcapCaptureService(ReceiveCombatEvent, ReceiveCaptureStatus, ReceiveDataLoss, ReceiveMetadata);
        engine.CombatCompleted += HandleCombatCompleted;
        Snapshot = liveSnapshot = engine.GetSnapshot();
        WorldSnapshot = World.GetSnapshot();
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background,
            (_, _) => Tick(), dispatcher);
    }

    /// <summary>
    /// Runs on a capture thread and touches nothing but the queue. Once StopCapture or a replay's
    /// end has cleared acceptEvents, late events are discarded here and never reach the engine.
    /// </summary>
    private void ReceiveCombatEvent(CombatEvent observation)
    {
        if (Volatile.Read(ref acceptEvents) == 0)
            return;
        captureEvents.TryEnqueue(new CaptureObservation(observation, Metadata: null));
    }

    /// <summary>
    /// Metadata is queued with a null event in the same buffer as combat events, so
    /// DrainCaptureEvents sees scene changes and rosters in their arrival order.
    /// </summary>
    private void ReceiveMetadata(GameMetadata metadata)
    {
        if (Volatile.Read(ref acceptEvents) == 0)
            return;
        captureEvents.TryEnqueue(new CaptureObservation(Event: null, metadata));
    }

    private void ReceiveCaptureStatus(string message) =>
        DispatchCaptureUpdate(() => SetStatus(message));

    /// <summary>
    /// All three consumers are marked in one dispatcher callback, so the engine, familiar progress
    /// and abyss farm agree that this interval may be incomplete. The farm ignores it outside a
    /// live Global capture.
    /// </summary>
    private void ReceiveDataLoss(string message) => DispatchCaptureUpdate(() =>
    {
        engine.MarkDataLoss(message);
        familiarProgress.MarkDataLoss();
        MarkAbyssFarmDataLoss();
        SetStatus(message);
    });

    /// <summary>
    /// Raised by the engine from calls this class makes on the dispatcher, such as Finish, Tick and
    /// Ingest. The world is copied now, before later frames change identities, and kept for
    /// presentation. Demo fights are never saved. The task is added to the set before the
    /// continuation is attached, so a save that has already finished is still added first and then
    /// removed.
    /// </summary>
    private void HandleCombatCompleted(CombatSnapshot snapshot)
    {
        // Engine-owned combat reset: only a released attack can define a future
        // boss, and never from traffic belonging to the completed encounter.
        ClearTargetSelection();
        var participantIdentities = World.GetSnapshot();
        completedWorld = (snapshot.Id, participantIdentities);
        if (liveIsDemo)
            return;
        var saveTask = SaveCombatSafelyAsync(Enrich(snapshot, participantIdentities));
        lock (historySaveGate) pendingHistorySaves.Add(saveTask);
        _ = saveTask.ContinueWith(completed =>
        {
            lock (historySaveGate) pendingHistorySaves.Remove(completed);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Waits for every pending history save, including saves queued while waiting.</summary>
    public async Task WaitForPendingSavesAsync()
    {
        // Loops because a combat completed while awaiting can add a new save. It returns only when
        // a fresh copy of the set is empty. WhenAll does not fault, because SaveCombatSafelyAsync
        // catches every exception.
        while (true)
        {
            Task[] pending;
            lock (historySaveGate) pending = [.. pendingHistorySaves];
            if (pending.Length == 0)
                return;
            await Task.WhenAll(pending);
        }
    }

    /// <summary>
    /// A failed save never surfaces as an exception. The message becomes the status via
    /// BeginInvoke, since the await may resume off the dispatcher thread.
    /// </summary>
    private async Task SaveCombatSafelyAsync(CombatSnapshot snapshot)
    {
        try { await Repository.SaveCombatAsync(snapshot); }
        catch (Exception exception)
        {
            dispatcher.BeginInvoke(() => SetStatus("Historique : " + exception.Message));
        }
    }

    /// <summary>
    /// Drains the capture queue whenever events are accepted. A timed demo then plays back by real
    /// elapsed time; otherwise a live capture advances the engine clock. A replay only drains here,
    /// because IsCapturing is false and demo is null.
    /// </summary>
    private void Tick()
    {
        if (Volatile.Read(ref acceptEvents) != 0)
            DrainCaptureEvents();
        if (demo is not null)
        {
            // Example: 1.5 s after RunDemo, with events at offsets 0 s, 1.2 s and 1.6 s from the
            // first one, the loop ingests the first two and leaves demoIndex at 2 for the next
            // tick.
            var elapsed = DateTimeOffset.UtcNow - demoStart;
            var start = demo[0].Timestamp;
            // Like LoadDemo, each event reaches the world too, for names, the local player and the group.
            while (demoIndex < demo.Count && demo[demoIndex].Timestamp - start <= elapsed)
            {
                World.Ingest(demo[demoIndex]);
                engine.Ingest(demo[demoIndex++], true);
            }
            // The snapshot is evaluated at the simulated time, first event plus elapsed, so
            // durations follow the scenario's clock rather than the wall clock.
            Refresh(start + elapsed);
            if (demoIndex == demo.Count)
            {
                demo = null;
                engine.Finish();
                Refresh();
                SetStatus("Démonstration terminée · 32 s");
            }
        }
        else if (IsCapturing)
        {
            // The engine is ticked with the live combat clock, which DrainCaptureEvents advances
            // from observed damage. Refresh then uses wall-clock time.
            engine.Tick(liveCombatClock.Now);
            Refresh(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Loads the whole scenario at once and finishes it, producing a completed demo fight
    /// immediately. RunDemo instead plays the same events over time through Tick.
    /// </summary>
    public void LoadDemo()
    {
        StopCapture();
        IsDemo = true;
        engine.Reset();
        ClearTargetSelection();
        World.Reset();
        foreach (var observation in DemoScenario.CreateEvents())
        {
            World.Ingest(observation);
            engine.Ingest(observation, true);
        }
        engine.Finish();
        Refresh();
        SetStatus("Démonstration · combat de 32 s");
    }

    /// <summary>
    /// Only prepares playback state; Tick feeds the events as their offsets come due.
    /// </summary>
    public void RunDemo()
    {
        StopCapture();
        IsDemo = true;
        engine.Reset();
        ClearTargetSelection();
        World.Reset();
        demo = DemoScenario.CreateEvents();
        demoIndex = 0;
        demoStart = DateTimeOffset.UtcNow;
        Refresh();
        SetStatus("Démonstration en cours · données simulées");
    }

    public Task StartCaptureAsync() => StartCaptureAsync(NpcapInstaller.GetInstallationState);

    /// <summary>
    /// The probe can be injected. When it reports Npcap missing, the method returns before
    /// StopCapture, so any current capture or view is left as it was.
    /// </summary>
    internal async Task StartCaptureAsync(Func<NpcapInstallationState> installationProbe)
    {
        if (installationProbe() == NpcapInstallationState.Missing)
        {
            NpcapMissing = true;
            SetStatus("Npcap est introuvable. Installez Npcap depuis https://npcap.com/#download, puis relancez Vae Meter.");
            return;
        }
        StopCapture();
        NpcapMissing = false;
        IsDemo = false;
        engine.Reset();
        ClearTargetSelection();
        World.Reset();
        captureEvents.Clear();
        summonOwners.Clear();
        summonObservedAt.Clear();
        // Resetting both timestamps means a bootstrap restore below is the only way to start with
        // a confirmed local player.
        lastSceneBoundary = default;
        lastLocalConfirmedAt = default;
        // A restored bootstrap counts as a local confirmation at the world's last observed time,
        // so StopCapture can keep the cache unless a scene boundary arrives after that moment.
        if (bootstrapCache?.RestoreInto(World, Options().Profile, familiarProgress) == true)
            lastLocalConfirmedAt = World.GetSnapshot().LastObservedAt;
        Refresh();
        SetStatus("Capture passive · en attente du jeu");
        work = new CancellationTokenSource();
        try
        {
            // Both are set before the await, so packets delivered while StartAsync is still
            // running are queued instead of dropped. On failure both are rolled back.
            IsCapturing = true;
            Volatile.Write(ref acceptEvents, 1);
            await capture.StartAsync(Options(), work.Token);
            Changed?.Invoke();
        }
        catch (Exception exception)
        {
            IsCapturing = false;
            Volatile.Write(ref acceptEvents, 0);
            NpcapMissing = CaptureStartupError.IsNpcapMissing(exception);
            SetStatus("Capture : " + CaptureStartupError.Describe(exception));
        }
    }

    /// <summary>
    /// The order matters. Bumping generation first voids queued dispatcher updates from this
    /// capture. Closing the gate and stopping capture ends new input. The final unbounded drain
    /// processes what was already queued before the bootstrap decision and engine.Finish.
    /// </summary>
    public void StopCapture()
    {
        EndHistoryPreview();
        Interlocked.Increment(ref generation);
        demo = null;
        Volatile.Write(ref acceptEvents, 0);
        work?.Cancel(); work?.Dispose(); work = null;
        capture.Stop();
        DrainCaptureEvents(maximum: int.MaxValue);
        // The bootstrap cache is kept only when the local player was confirmed after the last scene change.
        if (IsCapturing
            && !(lastLocalConfirmedAt != default && lastLocalConfirmedAt >= lastSceneBoundary
                && bootstrapCache?.Save(World.GetSnapshot(), Options().Profile, familiarProgress) == true))
        {
            bootstrapCache?.Clear();
        }
        familiarProgress.Reset();
        abyssFarm.Reset();
        // Only a live capture finishes the engine and sets the stopped status. A replay being
        // cancelled, or a demo, leaves the engine to whatever replaces it.
        if (IsCapturing)
        {
            IsCapturing = false;
            engine.Finish();
            Refresh();
            SetStatus("Capture arrêtée");
        }
        liveCombatClock.Reset();
    }

    /// <summary>
    /// StopCapture disposes and nulls work, so the token is captured in a local before the await.
    /// Later checks can then tell whether this replay was cancelled.
    /// </summary>
    public async Task ReplayCaptureAsync(string path)
    {
        StopCapture();
        IsDemo = false; engine.Reset(); ClearTargetSelection(); World.Reset();
        captureEvents.Clear(); summonOwners.Clear(); summonObservedAt.Clear(); lastSceneBoundary = default;
        Refresh(); SetStatus("Relecture de capture : " + Path.GetFileName(path));
        work = new CancellationTokenSource();
        var replayToken = work.Token;
        try
        {
            Volatile.Write(ref acceptEvents, 1);
            await capture.ReplayFileAsync(path, Options(), work.Token);
            // The gate is closed before the final unbounded drain, so every frame decoded from the
            // file is processed before Finish and nothing arrives afterwards.
            Volatile.Write(ref acceptEvents, 0);
            DrainCaptureEvents(maximum: int.MaxValue);
            engine.Finish();
            Refresh();
            SetStatus("Capture relue · " + Path.GetFileName(path));
        }
        // A replay cancelled by StopCapture leaves the status and the flag to the capture, demo or
        // history that replaced it.
        catch (Exception exception) { if (!replayToken.IsCancellationRequested) SetStatus("Relecture : " + CaptureStartupError.Describe(exception)); }
        finally { if (!replayToken.IsCancellationRequested) Volatile.Write(ref acceptEvents, 0); }
    }

    /// <summary>
    /// Processes at most maximum queued items, 5,000 per timer tick by default. One
    /// CapturedCombatScope is built lazily and shared across the batch. It is rebuilt after scene
    /// boundaries, roster or party metadata, entity discoveries and local-player events, because
    /// those change who counts as the local player and party.
    /// </summary>
    private void DrainCaptureEvents(int maximum = 5_000)
    {
        CapturedCombatScope? captureScope = null;
        DateTimeOffset? lastDamageAt = null;
        foreach (var captured in captureEvents.Drain(maximum))
        {
        if (captured.Metadata is { } metadata)
        {
            // Only a confirmed boundary newer than the last one counts. A repeated or older scene
            // change is applied to the world but does not restart the scene.
            if (metadata is SceneChangedObserved { IsConfirmedBoundary: true } boundary
                && boundary.Timestamp > lastSceneBoundary)
            {
                // Metadata is applied immediately, but it must not draw the new
                // scene's values into the previous live fight.
                engine.BeginScene(boundary.Timestamp);
                // Summons mapped before the boundary belong to the previous scene and are dropped.
                // Mappings seen at or after it survive. ToArray is needed because the dictionaries
                // are modified inside the loop.
                foreach (var actor in summonOwners.Keys.Where(actor => summonObservedAt[actor] < boundary.Timestamp).ToArray())
                { summonOwners.Remove(actor); summonObservedAt.Remove(actor); }
                ClearTargetSelection();
                lastSceneBoundary = boundary.Timestamp;
                // A bootstrap cache whose local-player proof predates the new scene no longer
                // describes it, so it is discarded right away.
                if (lastLocalConfirmedAt < boundary.Timestamp)
                    bootstrapCache?.Clear();
                captureScope = null;
            }

            // Capture metadata is completed here, not on the render timer,
            // and deliberately advances no combat-activity timeout.
            World.Ingest(metadata);
            familiarProgress.Ingest(metadata);
            ObserveAbyssFarm(metadata);
            // A group roster gives its members to the engine as players and
            // rebuilds the scope even when no damage follows.
            if (metadata is GroupRosterObserved roster)
            {
                // Members with non-positive actor ids are skipped. Each member is sent as a
                // synthetic player discovery with start allowed, so the engine learns roster names
                // and classes even if no damage follows.
                foreach (var member in roster.Members.Where(member => member.ActorId > 0))
                    engine.Ingest(new CombatEvent(CombatEventKind.EntityDiscovered, roster.Timestamp,
                        member.ActorId, 0, 0, 0, member.Name,
                        ClassName: member.ClassName, IsPlayer: true), true);
                captureScope = null;
                continue;
            }
            if (metadata is PartySummaryObserved)
            {
                // A local-player proof is not inherited by group players; only a
                // later official group/damage observation can make them visible.
                captureScope = null;
            }
            continue;
        }

        var observation = captured.Event!;
        // Events older than the last scene boundary belong to the previous scene and are dropped
        // before they reach the world or the engine.
        if (observation.Timestamp < lastSceneBoundary) continue;
        World.Ingest(observation);
        if (observation.Kind == CombatEventKind.Death)
            familiarProgress.ForgetActor(observation.TargetId > 0 ? observation.TargetId : observation.ActorId, observation.Timestamp);
        else if (observation.Kind == CombatEventKind.EntityDiscovered && observation.IsPlayer == true)
            familiarProgress.ForgetActor(observation.ActorId, observation.Timestamp);
        if (observation.IsLocalPlayer == true && observation.Timestamp >= lastLocalConfirmedAt)
            lastLocalConfirmedAt = observation.Timestamp;
        // A mapping is accepted only with positive summon and owner ids and when it is at least as
        // new as the known one, so an out-of-order older mapping cannot overwrite a newer owner.
        if (observation.Kind == CombatEventKind.SummonMapped
            && observation.ActorId > 0 && observation.OwnerId > 0 && (!summonObservedAt.TryGetValue(observation.ActorId, out var knownAt) || observation.Timestamp >= knownAt))
        {
            // At 16,000 entries a new summon evicts one existing entry from both dictionaries.
            // Updating a summon that is already known never evicts.
            if (summonOwners.Count >= 16_000 && !summonOwners.ContainsKey(observation.ActorId))
            { var oldest = summonOwners.Keys.First(); summonOwners.Remove(oldest); summonObservedAt.Remove(oldest); }
            summonOwners[observation.ActorId] = observation.OwnerId; summonObservedAt[observation.ActorId] = observation.Timestamp;
        }
        // A graceful Aion departure is known only by its local identity packet.
        if (observation.Kind == CombatEventKind.EntityDiscovered || observation.IsLocalPlayer == true) captureScope = null;
        captureScope ??= new CapturedCombatScope(Settings, World.GetSnapshot());
        var included = captureScope.Includes(observation, summonOwners);
        // Non-damage events may always start an encounter. Damage may start one only when its
        // source, resolved through summons, is a player in the scope.
        var canStartEncounter = observation.Kind != CombatEventKind.Damage || captureScope.HasPlayerSource(observation, summonOwners);
        var bossCanStart = PrepareEncounterTarget(observation, included, canStartEncounter, captureScope);
        // Read before Ingest, because ingesting this death may end the boss engagement that
        // FinishOnHostileDeath still needs to know about.
        var hadEngagedBoss = observation.Kind == CombatEventKind.Death && engine.HasEngagedBoss;
        // Events outside the scope skip the engine but still enter this block. Most checks inside
        // require included, but the player-exit and death rules run either way.
        if (!included || engine.Ingest(observation, canStartEncounter, bossCanStart))
        {
            if (included && observation.Kind == CombatEventKind.Damage
                && (lastDamageAt is not { } seen || observation.Timestamp > seen))
                lastDamageAt = observation.Timestamp;
            // A historical file is a complete, separate session. Opening it must
            // not leave its decoded frames racing with a new live snapshot.
            if (IsViewingHistory && included && observation.Kind == CombatEventKind.Damage
                && observation.Amount > 0 && engine.GetSnapshot().IsActive)
                EndHistoryPreview();
            // Keeps the latest skill cast by the local player on an NPC that is not a known
            // summon. PrepareEncounterTarget uses it to tell which target the player engaged.
            if (included && observation.Kind == CombatEventKind.SkillCast
                && observation.ActorId == captureScope.LocalPlayerId && captureScope.IsNpc(observation.TargetId)
                && !summonOwners.ContainsKey(observation.TargetId)
                && (selectedAttack is null || observation.Timestamp >= selectedAttack.Timestamp))
                selectedAttack = observation;
            // Set only once per selection reset: the first NPC the local player, or one of their
            // summons, damages. If a cast was selected, the damage must hit that cast's target.
            if (included && observation.Kind == CombatEventKind.Damage
                && observation.Amount > 0 && ResolveOwner(observation.ActorId) == captureScope.LocalPlayerId
                && captureScope.IsNpc(observation.TargetId)
                && primaryOpponentId == 0
                && (selectedAttack is null || selectedAttack.TargetId == observation.TargetId))
                primaryOpponentId = observation.TargetId;
            // A player leaving combat is handled by the exit rule, and the death checks are
            // skipped for this event.
            if (observation.Kind == CombatEventKind.BattleStateUpdated
                && observation.IsInCombat == false)
            {
                FinishOnPlayerExit(observation);
                continue;
            }
            if (observation.Kind == CombatEventKind.Death)
            {
                FinishOnHostileDeath(observation, included, hadEngagedBoss);
                FinishOnPartyDefeat(observation);
            }
        }
        }
        // Only the newest included damage of the batch advances the live combat clock, and only
        // while the engine has an active fight.
        if (IsCapturing && lastDamageAt is { } damageAt && engine.GetSnapshot().IsActive)
            liveCombatClock.ObserveDamage(damageAt);

        // DroppedCount is cumulative, so only a rise past the last reported total marks data loss.
        // The message carries the running total.
        var dropped = captureEvents.DroppedCount;
        if (dropped <= reportedDrops)
            return;
        reportedDrops = dropped;
        engine.MarkDataLoss("File de capture saturée : " + dropped + " événements non traités.");
        familiarProgress.MarkDataLoss();
        MarkAbyssFarmDataLoss();
    }

    private void ClearTargetSelection()
    {
        selectedAttack = null;
        primaryOpponentId = 0;
    }

    /// <summary>Applies timeless boss knowledge before damage can start an encounter.</summary>
    private bool PrepareEncounterTarget(CombatEvent observation, bool included, bool canStartEncounter,
        CapturedCombatScope scope)
    {
        if (!included || observation.Kind != CombatEventKind.Damage || observation.Amount <= 0 || engine.HasEngagedBoss)
            return false;
        var usesKnownBoss = canStartEncounter
            ? engine.IsKnownBoss(observation.TargetId)
            : engine.IsKnownBoss(observation.ActorId);
        var alreadyEngaged = canStartEncounter
            && ResolveOwner(observation.ActorId) == scope.LocalPlayerId
            && selectedAttack is { } attack
            && attack.TargetId == observation.TargetId
            && observation.Timestamp >= attack.Timestamp
            && scope.IsNpc(observation.TargetId);
        if (!usesKnownBoss && !(alreadyEngaged
            && (primaryOpponentId > 0 ? primaryOpponentId != observation.TargetId : !engine.IsEngagedOpponent(observation.TargetId))))
            return false;

        var current = engine.GetSnapshot(observation.Timestamp);
        // Rejects frames older than the engine's last event, and follow-ups whose selecting cast
        // came before the current fight started.
        if (observation.Timestamp < current.LastEventAt || alreadyEngaged && selectedAttack!.Timestamp < current.StartedAt)
            return false;
        // Because && binds tighter than ||, this is true in three cases: a fight is active; a
        // known boss is hit by a player while no participant has it as a target yet; or an engaged
        // follow-up whose cast is at or after the last engine event.
        return current.IsActive || usesKnownBoss && canStartEncounter
            && !current.Participants.Any(player => player.Targets.Any(target => target.Id == observation.TargetId))
            || alreadyEngaged && selectedAttack!.Timestamp >= current.LastEventAt;
    }

    /// <summary>
    /// On the dispatcher thread the update runs at once. Otherwise the generation is captured now
    /// and compared when the callback runs. Example: captured 3, StopCapture raises it to 4 before
    /// the callback runs, and the update is discarded.
    /// </summary>
    private void DispatchCaptureUpdate(Action update)
    {
        var current = Interlocked.Read(ref generation);
        if (dispatcher.CheckAccess())
        {
            update();
            return;
        }
        dispatcher.BeginInvoke(() =>
        {
            // A queued update may run after a new capture has started,
            // so capture generation remains authoritative.
            if (current == Interlocked.Read(ref generation))
                update();
        });
    }

    /// <summary>
    /// Rebuilt from Settings on each call. A blank adapter name becomes null. The profile is Global
    /// when the setting contains "Global" in any case, and KoreaTaiwan otherwise.
    /// </summary>
    private CaptureOptions Options() => new(ServerPort: Settings.CapturePort, ProcessPortsOnly: true)
    {
        AdapterName = string.IsNullOrWhiteSpace(Settings.CaptureAdapter) ? null : Settings.CaptureAdapter,
        Profile = Settings.CaptureProfile.Contains("Global", StringComparison.OrdinalIgnoreCase)
            ? PacketProfile.Global : PacketProfile.KoreaTaiwan
    };

    public void ReportStatus(string message) => SetStatus(message);

    /// <summary>Drains ordered frames before deciding whether restart is non-destructive.</summary>
    public bool CanRestartForUpdate()
    {
        if (!IsCapturing) return false;
        DrainCaptureEvents(maximum: int.MaxValue);
        Refresh(DateTimeOffset.UtcNow);
        return !IsLiveCombatActive;
    }

    /// <summary>
    /// Draining first makes already queued frames count for the old meter. Finish before Reset lets
    /// the engine complete the current fight, and its completion handler save it, before the engine
    /// is cleared. The capture itself keeps running.
    /// </summary>
    public void Reset()
    {
        EndHistoryPreview();
        // Close the snapshot/event ordering race before starting a new meter.
        DrainCaptureEvents(maximum: int.MaxValue);
        engine.Finish();
        engine.Reset();
        liveCombatClock.Reset();
        ClearTargetSelection();
        Refresh();
        SetStatus(IsDemo ? "Démonstration réinitialisée" : "En attente d'un combat");
    }

    /// <summary>
    /// LoadSnapshot checks the same prefix to recognise an exported or stored demo when it is
    /// reopened.
    /// </summary>
    public CombatSnapshot ExportableSnapshot => IsDemo
        ? Snapshot with { QualityNote = "DÉMONSTRATION · données simulées" }
        : Snapshot;

    /// <summary>
    /// While capturing, the archived combat is shown as a preview over a world rebuilt from its own
    /// events. The live engine, World and queue stay untouched, apart from a drain so the preview
    /// starts after pending frames. Otherwise capture stops and the snapshot replaces the live one
    /// directly. It stays displayed because Tick refreshes only during demos or capture.
    /// </summary>
    public void LoadSnapshot(CombatSnapshot snapshot)
    {
        if (IsCapturing)
        {
            // Never tear down an active pipeline while reading local history.
            DrainCaptureEvents(maximum: int.MaxValue);
            var archivedWorld = new GameWorldState();
            foreach (var archivedEvent in snapshot.Events)
                archivedWorld.Ingest(archivedEvent);
            historyPreview = new HistoryPreview(
                snapshot,
                archivedWorld.GetSnapshot(),
                snapshot.QualityNote?.StartsWith("DÉMONSTRATION", StringComparison.Ordinal) ?? false,
                "Historique · " + snapshot.StartedAt.ToLocalTime().ToString("dd/MM HH:mm"));
            Status = historyPreview.Status;
            Refresh();
            return;
        }
        StopCapture();
        World.Reset();
        foreach (var observation in snapshot.Events)
            World.Ingest(observation);
        WorldSnapshot = World.GetSnapshot();
        IsDemo = snapshot.QualityNote?.StartsWith("DÉMONSTRATION", StringComparison.Ordinal) ?? false;
        Snapshot = snapshot;
        SetStatus("Historique · " + snapshot.StartedAt.ToLocalTime().ToString("dd/MM HH:mm"));
    }

    /// <summary>
    /// Settings change in memory before the save, so if SaveSettingsAsync throws, the new settings
    /// are in effect but Changed is not raised.
    /// </summary>
    public async Task ApplySettingsAsync(AppSettings settings)
    {
        Settings = settings;
        await Repository.SaveSettingsAsync(settings);
        Changed?.Invoke();
    }

    /// <summary>
    /// Applies settings in memory only, for live previews; nothing is persisted.
    /// </summary>
    public void PreviewSettings(AppSettings settings)
    {
        Settings = settings;
        Changed?.Invoke();
    }

    /// <summary>
    /// WorldSnapshot is refreshed first because ResolvePresentationWorld may return it for
    /// enrichment. A history preview, when present, always wins over the live snapshot.
    /// </summary>
    private void Refresh(DateTimeOffset? now = null)
    {
        WorldSnapshot = World.GetSnapshot();
        var snapshot = engine.GetSnapshot(now);
        liveSnapshot = Enrich(snapshot, ResolvePresentationWorld(snapshot));
        Snapshot = historyPreview?.Snapshot ?? liveSnapshot;
        Changed?.Invoke();
    }

    private void EndHistoryPreview()
    {
        if (historyPreview is null)
            return;
        historyPreview = null;
        Snapshot = liveSnapshot;
        Status = liveStatus;
    }

    /// <summary>
    /// The frozen world is used only once the snapshot is no longer active and has the same id as
    /// the completed fight. An active or different fight uses the current world.
    /// </summary>
    private GameWorldSnapshot ResolvePresentationWorld(CombatSnapshot snapshot) =>
        !snapshot.IsActive && completedWorld is { } completed && completed.Id == snapshot.Id
            ? completed.World : WorldSnapshot;

    /// <summary>Completes the local ephemeral fight when its recording player exits.</summary>
    /// <remarks>An Aion player-exit is already the game's official combat boundary.
    /// Waiting only for a later damaging frame leaves the meter frozen at its last total.</remarks>
    private void FinishOnPlayerExit(CombatEvent observation)
    {
        // An engaged boss fight is not ended by a player leaving combat.
        if (engine.HasEngagedBoss) return;
        var players = ResolveCapturePlayers(World.GetSnapshot());
        var exitingPlayer = observation.TargetId > 0 ? observation.TargetId : observation.ActorId;
        if (!players.Contains(exitingPlayer))
            return;
        var current = engine.GetSnapshot(observation.Timestamp);
        if (!current.IsActive || observation.Timestamp < current.StartedAt)
            return;
        // activity holds each player's last damage or heal, given, taken or done through a summon.
        // Players who entered combat since the start, or who have any participant totals, get the
        // fight start as a floor. states holds each player's latest battle-state event since the
        // start.
        var activity = new Dictionary<int, DateTimeOffset>();
        var states = new Dictionary<int, CombatEvent>();
        void RecordActivity(int actor, DateTimeOffset at)
        {
            actor = ResolveOwner(actor);
            if (players.Contains(actor) && (!activity.TryGetValue(actor, out var seen) || at > seen))
                activity[actor] = at;
        }
        foreach (var prior in current.Events)
        {
            if (prior.Kind is CombatEventKind.Damage or CombatEventKind.Heal)
            {
                RecordActivity(prior.ActorId, prior.Timestamp);
                RecordActivity(prior.TargetId, prior.Timestamp);
                continue;
            }
            if (prior.Kind != CombatEventKind.BattleStateUpdated || prior.IsInCombat is null || prior.Timestamp < current.StartedAt)
                continue;
            var target = prior.TargetId > 0 ? prior.TargetId : prior.ActorId;
            if (players.Contains(target) && (!states.TryGetValue(target, out var seen) || prior.Timestamp >= seen.Timestamp))
                states[target] = prior;
            if (players.Contains(target) && prior.IsInCombat == true)
                activity.TryAdd(target, current.StartedAt);
        }
        // Participants with recorded damage, damage taken or healing count as active.
        foreach (var participant in current.Participants.Where(p => players.Contains(p.Id) && (p.Damage > 0 || p.DamageTaken > 0 || p.Healing > 0)))
            activity.TryAdd(participant.Id, current.StartedAt);
        // The exiting player always counts, even with no recorded activity. Their exit state is
        // not in current.Events yet, so their entry has no state and blocks here, and this exit
        // alone does not end the fight.
        activity.TryAdd(exitingPlayer, current.StartedAt);
        // Complete only when every visible recent party member has exited.
        if (activity.Any(p => states.TryGetValue(p.Key, out var state) && state.IsInCombat is false
            ? state.Timestamp < p.Value
            : true))
            return;
        FinishLiveEncounter();
    }

    /// <summary>Completes a boss wipe after every observed party member is down.</summary>
    private void FinishOnPartyDefeat(CombatEvent observation)
    {
        if (!engine.HasEngagedBoss)
            return;
        var players = ResolveCapturePlayers(World.GetSnapshot());
        var victim = observation.TargetId > 0 ? observation.TargetId : observation.ActorId;
        if (!players.Contains(victim))
            return;
        var current = engine.GetSnapshot(observation.Timestamp);
        if (!current.IsActive || observation.Timestamp < current.StartedAt)
            return;
        // Every capture player must have died during this fight, with no later activity or recovery.
        var deaths = current.Events
            .Where(e => e.Kind == CombatEventKind.Death)
            .Append(observation)
            .GroupBy(e => e.TargetId > 0 ? e.TargetId : e.ActorId)
            .ToDictionary(group => group.Key, group => group.Max(e => e.Timestamp));
        if (players.Any(player => !deaths.TryGetValue(player, out var died) || died < current.StartedAt))
            return;
        foreach (var prior in current.Events)
        {
            // Every player has an entry in deaths by this point, so the lookups after the
            // players.Contains checks always find a key.
            if (prior.Kind is CombatEventKind.Damage or CombatEventKind.Heal
                && (players.Contains(ResolveOwner(prior.ActorId)) && prior.Timestamp > deaths[ResolveOwner(prior.ActorId)]
                    || players.Contains(ResolveOwner(prior.TargetId)) && prior.Timestamp > deaths[ResolveOwner(prior.TargetId)]))
                return;
            if (prior.Kind == CombatEventKind.HealthUpdated && prior.CurrentHp > 0
                && players.Contains(prior.ActorId) && prior.Timestamp > deaths[prior.ActorId])
                return;
        }
        FinishLiveEncounter();
    }

    /// <summary>Bounds a single-target defeat to combats where this actor attacked us.</summary>
    private void FinishOnHostileDeath(CombatEvent observation, bool alreadyIngested, bool hadEngagedBoss)
    {
        var victim = observation.TargetId > 0 ? observation.TargetId : observation.ActorId;
        var identities = World.GetSnapshot();
        if (summonOwners.ContainsKey(victim) || !identities.Entities.TryGetValue(victim, out var victimIdentity)
            || victimIdentity.IsPlayer != false)
            return;
        var current = engine.GetSnapshot(observation.Timestamp);
        if (!current.IsActive || observation.Timestamp < current.StartedAt)
            return;
        var players = ResolveCapturePlayers(identities);
        var hostiles = new Dictionary<int, DateTimeOffset>();
        void RecordHostile(int actor, DateTimeOffset at)
        {
            // Summons and anything owned by a player are never hostiles. Each hostile keeps its
            // latest damage exchange with a player.
            if (actor <= 0 || players.Contains(ResolveOwner(actor)) || summonOwners.ContainsKey(actor)) return;
            if (!hostiles.TryGetValue(actor, out var seen) || at > seen) hostiles[actor] = at;
        }
        foreach (var prior in current.Events.Where(e => e.Kind == CombatEventKind.Damage))
        {
            if (players.Contains(ResolveOwner(prior.ActorId))) RecordHostile(prior.TargetId, prior.Timestamp);
            if (players.Contains(ResolveOwner(prior.TargetId))) RecordHostile(prior.ActorId, prior.Timestamp);
        }
        var activeBossDefeat = hadEngagedBoss && victimIdentity.IsBoss;
        var isRecentHostile = hostiles.TryGetValue(victim, out var lastHit);
        if (!isRecentHostile && !activeBossDefeat || isRecentHostile && observation.Timestamp < lastHit)
            return;
        // A death outside the scope is ingested here with start allowed, so the engine records it
        // before deciding. A rejected ingest stops the check.
        if (!alreadyIngested && !engine.Ingest(observation, true))
            return;
        // When the engine still reports an engaged boss after the death, the fight is left open.
        if (engine.HasEngagedBoss)
            return;

        var deaths = current.Events.Where(e => e.Kind == CombatEventKind.Death)
            .Append(observation)
            .GroupBy(e => e.TargetId > 0 ? e.TargetId : e.ActorId)
            .ToDictionary(group => group.Key, group => group.Max(e => e.Timestamp));
        if (hostiles.Any(pending => !deaths.TryGetValue(pending.Key, out var died) || died < pending.Value))
            return;
        FinishLiveEncounter();
    }

    /// <summary>Resolves the recorded local player's party without blocking self-start.</summary>
    private HashSet<int> ResolveCapturePlayers(GameWorldSnapshot world)
    {
        // The chosen display scope also chooses who can define a live fight.
        // Seed only the official local player; peers enter through the current roster.
        if (Settings.DisplayFilter == "Selection")
            return [.. Settings.SelectedPlayerIds.Where(id => id > 0)];
        if (Settings.DisplayFilter == "Tous")
            return [.. world.Entities.Values.Where(entity => entity.IsPlayer == true).Select(entity => entity.Id)];
        var players = new HashSet<int>();
        var local = world.LocalPlayerId ?? Settings.LocalPlayerId;
        if (local > 0) players.Add(local);
        // The roster is authoritative only while its own proof remains active.
        if (world.Group is { IsLocalGroup: true } group)
            players.UnionWith(group.Members.Where(member => member.ActorId > 0).Select(member => member.ActorId));
        return players;
    }

    /// <summary>
    /// Follows summon-to-owner links for at most 8 hops. It stops at an unmapped id or a
    /// self-mapping. Example: 501 mapped to 502 and 502 to 100 returns 100, and an unmapped or
    /// non-positive id comes back unchanged.
    /// </summary>
    private int ResolveOwner(int actor)
    {
        for (var depth = 0; actor > 0 && depth < 8; depth++)
        {
            if (!summonOwners.TryGetValue(actor, out var owner) || owner == actor)
                break;
            actor = owner;
        }
        return actor;
    }

    private void FinishLiveEncounter()
    {
        engine.Finish();
    }

    /// <summary>
    /// Only participants are rewritten, each with its identity from the given world; the rest of
    /// the snapshot is kept as it is.
    /// </summary>
    private static CombatSnapshot Enrich(CombatSnapshot snapshot, GameWorldSnapshot world) =>
        snapshot with { Participants = snapshot.Participants.Select(p => ResolveIdentity(p, world)).ToArray() };

    private static ParticipantSnapshot ResolveIdentity(ParticipantSnapshot participant, GameWorldSnapshot world)
    {
        if (!world.Entities.TryGetValue(participant.Id, out var entity))
            return participant;
        // A blank class falls back to the group roster's class for that actor, unless the entity
        // is known not to be a player.
        var className = string.IsNullOrWhiteSpace(entity.ClassName) && entity.IsPlayer is not false
            ? world.Group?.Members.FirstOrDefault(member => member.ActorId == participant.Id)?.ClassName
            : entity.ClassName;
        return participant with
        {
            // Prefer decoded world names and classes when present.
            Name = string.IsNullOrWhiteSpace(entity.Name) ? participant.Name : entity.Name,
            ClassName = string.IsNullOrWhiteSpace(className) ? participant.ClassName : className,
            IsPlayer = entity.IsPlayer ?? participant.IsPlayer,
            IsLocalPlayer = world.LocalPlayerId == participant.Id || participant.IsLocalPlayer
        };
    }

    /// <summary>
    /// The live status is recorded even during a preview, so ending the preview restores the latest
    /// live message rather than the one from before it.
    /// </summary>
    private void SetStatus(string status)
    {
        liveStatus = status;
        Status = historyPreview?.Status ?? status;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // The timer is stopped first so no Tick runs while capture is being stopped and disposed.
        timer.Stop();
        StopCapture();
        capture.Dispose();
    }

    /// <summary>
    /// Presentation-only pairing between the selected target and a known familiar:
    /// decoded from the game's own packets, never from the screen. Absent unless live captured.
    /// </summary>
    public FamiliarTargetSnapshot? FamiliarTarget
    {
        get
        {
            // Returns null outside a live Global capture, or when no template is selected or the
            // catalog has no familiar for that NPC code.
            if (!IsCapturing || IsDemo || Options().Profile != PacketProfile.Global
                || familiarProgress.SelectedTemplateId is not { } npcCode
                || familiarsCatalog.Value.LookupByNpcCode(npcCode) is not { } familiar)
                return null;
            var target = familiarProgress.SelectedTargetId;
            WorldSnapshot.Entities.TryGetValue(target, out var entity);
            if (entity is not null && entity.IsPlayer == true)
                return null; // The selection moved to a player, not a familiar.
            var progress = familiarProgress.GetProgress(familiar.Id);
            // Capped when the observed level has reached the catalog's maximum. The next threshold
            // is the catalog's required souls keyed by the current level, and null when the level
            // is unknown or has no entry.
            var capped = familiar.MaxLevel is { } maximumLevel && progress.Level is { } levelValue && levelValue >= maximumLevel;
            var nextThreshold = progress.Level is { } observedLevel && familiar.RequiredSouls.TryGetValue(observedLevel, out var required)
                ? required : (int?)null;
            return new FamiliarTargetSnapshot(target, entity?.Name ?? familiar.Name, familiar.Id,
                familiar.Name, progress.Level, progress.Souls, nextThreshold, capped, progress.IsStale);
        }
    }

    /// <summary>One minimally-valid capture observation awaiting the session scope.</summary>
    private sealed record CaptureObservation(CombatEvent? Event, GameMetadata? Metadata);

    /// <summary>
    /// An archived combat, the world rebuilt from its events, its demo flag and its status text.
    /// While set, these override Snapshot, PresentationWorldSnapshot, IsDemo and Status.
    /// </summary>
    private sealed record HistoryPreview(CombatSnapshot Snapshot, GameWorldSnapshot World, bool IsDemo, string Status);
}
