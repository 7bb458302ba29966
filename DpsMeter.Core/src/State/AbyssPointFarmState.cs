using DpsMeter.Core.Models;

namespace DpsMeter.Core.State;

/// <summary>
/// Turns character, scene and balance observations into one bounded,
/// per-character counter for Abyss-only point earnings. A positive balance
/// change only counts as gained while in Abyss with a confirmed identity and
/// baseline and a recognised increase reason; known excluded reasons are
/// ignored and unknown reasons mark the figure unclassified. Missing
/// identity/baseline, a scene boundary or lost data are likewise surfaced as
/// unclassified. Identity is character name plus server only, not ActorId.
/// The state stores only scalar totals/timestamps and recent observations.
/// </summary>
public sealed class AbyssPointFarmState
{
    private static readonly TimeSpan IdentityBaselineWindow = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Caps how many distinct samples sharing one wallet timestamp are remembered, which bounds
    /// memory under a burst.
    /// </summary>
    private const int MaximumSameTimestampDeliveries = 4096;
    /// <summary>
    /// Only this map id counts as Abyss; every other positive id is a known non-Abyss scene.
    /// </summary>
    private const int AbyssMapId = 20;
    private readonly object gate = new();
    // Equal timestamps intentionally bypass the timestamp check so a
    // simultaneous unlike wallet sample is not lost. Exact duplicates must not
    // become two deltas; keep one set per wallet timestamp.
    private readonly HashSet<AbyssPointsObserved> sameTimestampDeliveries = [];
    private (string Name, int ServerId)? character;
    private DateTimeOffset identityAt, identityRequiredAt, sceneAt, walletAt, mapAt;
    private int? currentMapId;
    private DateTimeOffset? startedAt;
    private double elapsedBeforePause;
    private AbyssPointsObserved? pendingInitial;
    private AbyssPointsObserved? pendingUnidentified;
    private long? balance;
    private bool awaitingIdentity = true;
    private bool needsBaseline = true;
    private long gained, spent;
    private bool unclassified;

    public void Ingest(GameMetadata observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // An observation with no timestamp cannot be ordered against the others, so it is ignored.
        if (observation.Timestamp == default) return;
        // No await or callback crosses this state window. Each complete
        // transition therefore remains atomic with respect to ResetFarm and GetSnapshot.
        lock (gate)
        {
            switch (observation)
            {
                case LocalCharacterObserved own: ConfirmCharacter(own); break;
                case AbyssPointsObserved wallet: ObserveBalance(wallet); break;
                case SceneChangedObserved scene:
                    ObserveMap(scene);
                    if (scene.IsConfirmedBoundary) BeginScene(scene.Timestamp);
                    break;
            }
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            character = null; identityAt = identityRequiredAt = sceneAt = walletAt = mapAt = default;
            currentMapId = null; elapsedBeforePause = 0; startedAt = null;
            pendingInitial = null; balance = null; pendingUnidentified = null;
            gained = spent = 0; awaitingIdentity = needsBaseline = true; unclassified = false;
            sameTimestampDeliveries.Clear();
        }
    }

    public void ResetFarm(DateTimeOffset now)
    {
        lock (gate)
        {
            // Zeroing while not synchronized with a known balance marks the new run unclassified,
            // because its baseline is not established.
            gained = spent = 0; unclassified = !Synchronized && balance is not null;
            elapsedBeforePause = 0;
            // The new run's clock only starts at once if Abyss, identity and balance are all
            // present; otherwise StartClock starts it later.
            startedAt = InAbyss && character is not null && balance is not null ? now : null;
            // A staged sample seen before this reset does not become the new run's opening.
            if (pendingInitial is not null && pendingInitial.Timestamp <= now) pendingInitial = null;
            if (pendingUnidentified is not null && pendingUnidentified.Timestamp <= now) pendingUnidentified = null;
            // Keep the tick identity used by observations that have not
            // arrived yet, but permit an equal-tick balance sample to become
            // the new baseline after the zero reset.
            if (now > walletAt)
            {
                walletAt = now;
                sameTimestampDeliveries.Clear();
            }
        }
    }

    public void MarkDataLoss()
    {
        lock (gate)
        {
            needsBaseline = true;
            pendingInitial = null;
            pendingUnidentified = null;
            unclassified = true;
        }
    }

    public AbyssPointFarmSnapshot GetSnapshot(DateTimeOffset now)
    {
        lock (gate)
        {
            var duration = elapsedBeforePause + (startedAt is { } at ? Math.Max(0, (now - at).TotalSeconds) : 0);
            // An observed non-Abyss scene keeps the total gathered before it
            // and its rate; otherwise only fully established Abyss conditions
            // report a rate.
            var knownNonAbyss = currentMapId is not null && !InAbyss;
            // Hourly rate: 1,200 points gained over 1,800 seconds gives 1200 × 3600 / 1800 = 2,400
            // points per hour.
            var rate = (Synchronized || knownNonAbyss) && duration > 0 ? gained * 3600.0 / duration : (double?)null;
            return new AbyssPointFarmSnapshot(balance, gained, spent, duration, rate, character?.Name, Synchronized, unclassified)
            { CurrentMapId = currentMapId };
        }
    }

    private bool InAbyss => currentMapId == AbyssMapId;
    private bool Synchronized => InAbyss && character is not null && balance is not null && !awaitingIdentity && !needsBaseline;

    private void ConfirmCharacter(LocalCharacterObserved own)
    {
        // Sign-ins older than the current identity, the last initial balance
        // or the scene boundary, and incomplete sign-ins, cannot confirm.
        if (own.Timestamp < identityAt || own.Timestamp < identityRequiredAt || own.Timestamp < sceneAt ||
            own.ActorId <= 0 || own.ServerId <= 0 || string.IsNullOrWhiteSpace(own.Name)) return;
        var identity = (own.Name, own.ServerId);
        // The same name on another server counts as a different character.
        var switchedCharacter = character is { } previous && previous != identity;
        if (switchedCharacter)
        {
            // Never carry one character's wallet value or farm across an identity switch.
            balance = null; gained = spent = 0; elapsedBeforePause = 0; startedAt = null;
            needsBaseline = true; unclassified = false;
        }
        character = identity; identityAt = own.Timestamp; awaitingIdentity = false;
        // A staged initial balance from this scene, no later than the
        // character, becomes the baseline.
        if (pendingInitial is { } initial && initial.Timestamp >= sceneAt && initial.Timestamp <= own.Timestamp)
        {
            // The clock starts at the staged sample's own time, since that sample is already tied
            // to this scene.
            balance = initial.Balance; needsBaseline = false; StartClock(initial.Timestamp);
        }
        else if (pendingUnidentified is { } untagged && untagged.Timestamp >= sceneAt &&
            untagged.Timestamp <= own.Timestamp && own.Timestamp - untagged.Timestamp <= IdentityBaselineWindow)
        {
            // A wallet sample seen shortly before the sign-in in the same scene
            // is weaker evidence, so the clock starts at the sign-in.
            balance = untagged.Balance; needsBaseline = false; StartClock(own.Timestamp);
        }
        pendingInitial = null; pendingUnidentified = null;
        if (switchedCharacter && own.Timestamp > walletAt)
        {
            // The new character's observation starts a strictly later wallet
            // generation.
            walletAt = own.Timestamp;
            sameTimestampDeliveries.Clear();
        }
    }

    private void ObserveBalance(AbyssPointsObserved observation)
    {
        // A negative balance is impossible and is ignored instead of being
        // interpreted as a huge spend.
        if (observation.Balance < 0 || observation.Timestamp < sceneAt || observation.Timestamp < identityAt ||
            observation.Timestamp < walletAt || observation.Timestamp < mapAt) return;
        // A strictly later sample opens a new timestamp generation, so the duplicate set only ever
        // holds samples at one tick.
        if (observation.Timestamp > walletAt)
        {
            walletAt = observation.Timestamp;
            sameTimestampDeliveries.Clear();
        }
        else if (sameTimestampDeliveries.Contains(observation)) return;
        else if (sameTimestampDeliveries.Count == MaximumSameTimestampDeliveries)
        {
            // Cannot distinguish a retransmitted exact duplicate from a large similar burst; fail closed rather than
            // allocating without bound or inventing point gain.
            needsBaseline = true; unclassified = true;
            return;
        }
        sameTimestampDeliveries.Add(observation);

        if (observation.IsInitial)
        {
            // The initial balance is staged until the character is confirmed.
            pendingInitial = observation; pendingUnidentified = null;
            if (observation.Timestamp > identityRequiredAt) identityRequiredAt = observation.Timestamp;
            // An initial balance forces a new sign-in after it, because any earlier identity may
            // belong to another character.
            needsBaseline = awaitingIdentity = true;
            // A tracked wallet value in Abyss that disagrees with the initial
            // balance means changes were missed.
            if (InAbyss && balance is { } wallet && wallet != observation.Balance) unclassified = true;
            return;
        }

        if (awaitingIdentity || character is null)
        {
            // Do not create a baseline without identity. A balance seen before
            // any character is staged so a following sign-in can validate it;
            // an older staged initial is dropped.
            pendingInitial = null;
            // A sample seen while a known character awaits reconfirmation is not staged, because
            // it cannot be tied to the next sign-in.
            if (character is null) pendingUnidentified = observation;
            if (InAbyss) unclassified = true;
            return;
        }
        // Outside Abyss every sample only refreshes the baseline, so changes there never count as
        // gained or spent.
        if (needsBaseline || balance is null || !InAbyss)
        {
            balance = observation.Balance; needsBaseline = false; StartClock(observation.Timestamp); return;
        }

        // Delta example: balance 5,000 then 5,300 gives +300, gained only when the increase reason
        // is a counted one.
        var delta = observation.Balance - balance.Value;
        balance = observation.Balance;
        if (delta < 0) AddSaturated(ref spent, -delta);
        else if (delta > 0)
        {
            // These increase reasons are known sources that are not counted as
            // earned points. Reason 0 and reasons from 99 up are unknown and
            // make the figure unclassified.
            if (observation.IncreaseReason is 10 or 13 or 14 or 15 or 16 or 17 or 20 or 32 or 36 or 46 or 53 or 59 or 64 or 65 or 87) return;
            if (observation.IncreaseReason >= 99 || observation.IncreaseReason == 0) unclassified = true;
            else AddSaturated(ref gained, delta);
        }
    }

    private void ObserveMap(SceneChangedObserved scene)
    {
        // Stale map events are bounded by map arrival order.
        if (scene.MapId <= 0 || scene.Timestamp < mapAt || scene.Timestamp < sceneAt) return;
        mapAt = scene.Timestamp;
        if (currentMapId == scene.MapId) return;
        // The first map seen is not a switch, so an existing baseline survives the initial map
        // report.
        var switchedMaps = currentMapId is not null;
        currentMapId = scene.MapId;
        if (switchedMaps)
        {
            needsBaseline = true; pendingInitial = null; pendingUnidentified = null;
            // Intentionally do not clear character or balance here.
        }
        if (InAbyss)
        {
            // Entering Abyss with a known character and balance resumes the clock at arrival,
            // adding to time paused earlier.
            if (character is not null && balance is not null) StartClock(scene.Timestamp);
        }
        else if (startedAt is { } prior)
        {
            // Leaving Abyss pauses the clock of an already running farm; it
            // cannot fabricate a duration before one exists.
            elapsedBeforePause += Math.Max(0, (scene.Timestamp - prior).TotalSeconds);
            startedAt = null;
        }
    }

    private void StartClock(DateTimeOffset at)
    {
        if (!InAbyss || startedAt is not null) return;
        // The clock never starts before the latest map arrival.
        startedAt = at < mapAt ? mapAt : at;
    }

    private void BeginScene(DateTimeOffset at)
    {
        // Boundaries are strictly ordered; a repeated or older boundary changes nothing.
        if (at <= sceneAt) return;
        sceneAt = at;
        if (at > identityRequiredAt) identityRequiredAt = at;
        if (pendingInitial is { } staged && staged.Timestamp < at) pendingInitial = null;
        if (pendingUnidentified is { } untagged && untagged.Timestamp < at) pendingUnidentified = null;
        // A fresh identity must be accepted only if later than this scene;
        // an old/current ID at that tick must not silently retain context.
        awaitingIdentity |= identityAt < at;
        needsBaseline = true;
        // A running farm loses its baseline here, so the figure becomes unclassified.
        if (startedAt is not null) unclassified = true;
    }

    private void AddSaturated(ref long total, long amount)
    {
        // Totals stop at long.MaxValue instead of wrapping negative, and the figure is then marked
        // unclassified.
        if (total > long.MaxValue - amount) { total = long.MaxValue; unclassified = true; } else total += amount;
    }
}
