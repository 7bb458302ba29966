/*
 * Accumulates one combat participant's totals from combat events and turns them into snapshots.
 * ParticipantBuilder takes damage, healing, cast and other events and keeps running decimal sums,
 * an activity window and a three-second peak window. It also keeps skill, target and target-skill
 * builders, each keyed by id. Build then clamps the sums to long, sorts the child results and
 * returns a ParticipantSnapshot. SkillBuilder and TargetSkillBuilder each count hits, critical
 * eligibility and minimum and maximum amounts, and SkillBuilder also keeps a bounded queue of the
 * latest events.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Engine;

internal sealed class ParticipantBuilder
{
    private readonly Dictionary<uint, SkillBuilder> skills = new();
    private readonly Dictionary<int, TargetBuilder> targets = new();
    /// <summary>
    /// Keyed by target and skill together, so the same skill used against two targets gives two
    /// separate builders.
    /// </summary>
    private readonly Dictionary<(int TargetId, uint SkillId), TargetSkillBuilder> targetSkills = new();
    private int id, maximumSkillEvents;
    private string name, className;
    private DateTimeOffset sessionStart;
    /// <summary>
    /// The open activity span; it stays null until an event's 1.5-second window reaches past the
    /// session start.
    /// </summary>
    private (DateTimeOffset Start, DateTimeOffset Expires)? activeWindow;
    private double completedActivitySeconds;
    /// <summary>
    /// Holds per-timestamp damage sums for earlier timestamps. The current timestamp's sum stays in
    /// latestPeakAmount until a different timestamp arrives.
    /// </summary>
    private readonly Queue<(DateTimeOffset At, decimal Amount)> peakWindow = new();
    private DateTimeOffset? latestPeakAt;
    private decimal latestPeakAmount;
    /// <summary>
    /// windowDamage is the queued sums plus latestPeakAmount; peakDamage is the largest value it
    /// has reached.
    /// </summary>
    private decimal windowDamage, peakDamage;
    /// <summary>
    /// Decimal lets totals grow past long.MaxValue; Clamp caps them only when a snapshot is built.
    /// </summary>
    private decimal damage, healing, healingReceived, absorbed, absorptionReceived;
    private int deaths, interrupts, criticalHits, criticalEligible, backAttacks, backEligible, perfectHits, perfectEligible;

    public ParticipantBuilder(int id, string name, string className, int maximumSkillEvents, DateTimeOffset startedAt)
    {
        this.id = id;
        this.name = name;
        this.className = className;
        this.maximumSkillEvents = maximumSkillEvents;
        sessionStart = startedAt;
    }

    /// <summary>
    /// True when any running total has passed long.MaxValue, so Build will report it clamped.
    /// </summary>
    public bool HasOverflow =>
        new[] { damage, healing, healingReceived, absorbed, absorptionReceived }
            .Any(v => v > long.MaxValue);

    public List<EffectSnapshot> Effects { get; } = new();

    /// <summary>
    /// A null flag means the event cannot count for that statistic. Counts scale by HitCount, so an
    /// event with HitCount 3 and IsCritical true adds 3 to both criticalEligible and criticalHits.
    /// </summary>
    public void ApplyDamage(CombatEvent e, int target, string targetName)
    {
        damage += e.Amount;
        Peak(e.Timestamp, e.Amount);
        Active(e.Timestamp);
        GetSkill(e).Apply(e);
        GetTarget(target, targetName).Damage += e.Amount;
        GetTargetSkill(e, targetName).Apply(e);
        if (e.IsCritical is { } c)
        {
            criticalEligible += e.HitCount;
            if (c) criticalHits += e.HitCount;
        }

        if (e.IsBackAttack is { } b)
        {
            backEligible += e.HitCount;
            if (b) backAttacks += e.HitCount;
        }

        if (e.IsPerfectHit is { } p)
        {
            perfectEligible += e.HitCount;
            if (p) perfectHits += e.HitCount;
        }
    }

    /// <summary>
    /// Healing counts toward activity, the skill and the target, but not toward the peak window or
    /// the target-skill breakdown.
    /// </summary>
    public void ApplyHealing(CombatEvent e, int target, string targetName)
    {
        healing += e.Amount;
        Active(e.Timestamp);
        GetSkill(e).Apply(e);
        GetTarget(target, targetName).Healing += e.Amount;
    }

    public void ApplyCast(CombatEvent e)
    {
        Active(e.Timestamp);
        GetSkill(e).Apply(e);
        // Casts without a positive target id are kept only in the per-skill builder.
        if (e.TargetId > 0) GetTargetSkill(e).Apply(e);
    }
    public void ApplyReceivedHealing(long amount) => healingReceived += amount;
    public void ApplyAbsorb(long amount) => absorbed += amount;
    public void ApplyReceivedAbsorption(long amount) => absorptionReceived += amount;
    public void ApplyDeath() => deaths++;
    public void ApplyInterrupt() => interrupts++;

    /// <summary>
    /// Peak damage divided by 3 gives a per-second rate for the best window, so 30,000 damage gives
    /// 10,000. Sorting keys add damage and healing as decimal so two large longs cannot overflow.
    /// Effects put buffs before debuffs, because false orders first, and then sort by longest
    /// uptime.
    /// </summary>
    public ParticipantSnapshot Build(DateTimeOffset startedAt, DateTimeOffset end)
    {
        return new(id, name, className, Clamp(damage), Clamp(healing), 0, Clamp(healingReceived),
            Clamp(absorbed), deaths, interrupts, ActivitySeconds(startedAt, end), (double)(peakDamage / 3m),
            criticalHits, criticalEligible, backAttacks, backEligible, perfectHits, perfectEligible,
            skills.Values.Select(s => s.Build()).OrderByDescending(s => (decimal)s.Damage + s.Healing).ToArray(),
            targets.Values.Select(t => new TargetSnapshot(t.Id, t.Name, Clamp(t.Damage), Clamp(t.Healing)))
                .OrderByDescending(t => (decimal)t.Damage + t.Healing).ToArray(),
            Effects.OrderBy(e => e.IsDebuff).ThenByDescending(e => e.UptimeSeconds).ToArray())
        {
            AbsorptionReceived = Clamp(absorptionReceived),
            HasTargetSkillData = true,
            TargetSkills = targetSkills.Values.Select(s => s.Build()).OrderByDescending(s => s.Damage).ThenBy(s => s.TargetId)
                .ThenBy(s => s.SkillId).ToArray()
        };
    }
    /// <summary>
    /// Each event keeps the participant active for 1.5 seconds. An event at or before the open
    /// window's expiry extends it. A later event closes the window and adds its length to
    /// completedActivitySeconds. For events at 0 s, 1 s and 5 s, the window 0–2.5 s closes and adds
    /// 2.5 s, and a new window opens at 5–6.5 s.
    /// </summary>
    private void Active(DateTimeOffset at)
    {
        var expires = TimeWindows.AddClamped(at, TimeSpan.FromSeconds(1.5));
        // Events whose whole window ends by the session start are ignored; earlier starts are
        // moved to the session start.
        if (expires <= sessionStart) return;
        if (at < sessionStart) at = sessionStart;
        if (activeWindow is { } w)
        {
            if (at <= w.Expires)
            {
                activeWindow = (w.Start, expires > w.Expires ? expires : w.Expires);
                return;
            }

            completedActivitySeconds += (w.Expires - w.Start).TotalSeconds;
        }

        activeWindow = (at, expires);
    }

    /// <summary>
    /// The open window is cut at end. The total is capped at the elapsed time end − start and is
    /// never negative.
    /// </summary>
    private double ActivitySeconds(DateTimeOffset start, DateTimeOffset end)
    {
        if (activeWindow is not { } window) return 0;
        var windowEnd = window.Expires > end ? end : window.Expires;
        var active = completedActivitySeconds + Math.Max(0, (windowEnd - window.Start).TotalSeconds);
        return Math.Min(Math.Max(0, (end - start).TotalSeconds), active);
    }

    /// <summary>
    /// Damage at the same timestamp is merged before it is queued. Entries 3 or more seconds older
    /// than the new event are then removed. With 100 at 0 s, 200 at 1 s and 50 at 3 s, the window
    /// goes 100, then 300, then 250 once the 0 s entry is removed, so the peak stays 300.
    /// </summary>
    private void Peak(DateTimeOffset at, long amount)
    {
        if (latestPeakAt is { } previous && previous != at)
        {
            peakWindow.Enqueue((previous, latestPeakAmount));
            latestPeakAmount = 0m;
        }

        latestPeakAt = at;
        while (peakWindow.TryPeek(out var oldest) && (at - oldest.At).TotalSeconds >= 3)
            windowDamage -= peakWindow.Dequeue().Amount;
        latestPeakAmount += amount;
        windowDamage += amount;
        peakDamage = Math.Max(peakDamage, windowDamage);
    }

    /// <summary>
    /// A new builder takes the event's name, which may be null. Later non-blank names replace the
    /// stored one.
    /// </summary>
    private SkillBuilder GetSkill(CombatEvent e)
    {
        if (!skills.TryGetValue(e.SkillId, out var s))
        {
            skills[e.SkillId] = s = new(e.SkillId, e.SkillName, maximumSkillEvents);
            return s;
        }

        if (!string.IsNullOrWhiteSpace(e.SkillName)) s.Name = e.SkillName;
        return s;
    }

    /// <summary>
    /// The target name is set by the first event for that target and is not updated later.
    /// </summary>
    private TargetBuilder GetTarget(int target, string targetName)
    {
        if (!targets.TryGetValue(target, out var t)) targets[target] = t = new(target, targetName);
        return t;
    }

    /// <summary>
    /// An explicit targetName takes precedence over the event's own TargetName. Blank names leave
    /// the stored or default name in place.
    /// </summary>
    private TargetSkillBuilder GetTargetSkill(CombatEvent e, string? targetName = null)
    {
        var key = (e.TargetId, e.SkillId);
        if (!targetSkills.TryGetValue(key, out var s)) targetSkills[key] = s = new(e.TargetId, e.SkillId);
        if (!string.IsNullOrWhiteSpace(e.SkillName)) s.Name = e.SkillName;
        if (!string.IsNullOrWhiteSpace(targetName ?? e.TargetName)) s.TargetName = targetName ?? e.TargetName!;
        return s;
    }

    /// <summary>
    /// Values at or above long.MaxValue become long.MaxValue; other values are simply cast.
    /// </summary>
    internal static long Clamp(decimal amount) => amount >= long.MaxValue ? long.MaxValue : (long)amount;

    private sealed class TargetBuilder(int id, string name)
    {
        public int Id { get; } = id;
        public string Name { get; } = name;
        public decimal Damage { get; set; }
        public decimal Healing { get; set; }
    }
}

/// <summary>
/// Casts only bump a counter. Minimum and maximum are kept per event here, not divided per hit as
/// SkillBuilder does.
/// </summary>
internal sealed class TargetSkillBuilder
{
    private readonly int targetId;
    private readonly uint skillId;
    private decimal damage, direct, periodic;
    private long casts, hits;
    private long critical, eligible;
    private long back, backEligible;
    private long perfect, perfectEligible;
    /// <summary>
    /// long.MaxValue is a starting sentinel for minimum, so the first event always replaces it.
    /// </summary>
    private long minimum = long.MaxValue, maximum;
    private bool hasAggregateHits;

    public TargetSkillBuilder(int targetId, uint skillId)
    {
        this.targetId = targetId;
        this.skillId = skillId;
        Name = $"Compétence #{this.skillId}";
        TargetName = $"Cible #{targetId}";
    }

    public string Name { get; set; }
    public string TargetName { get; set; }

    public void Apply(CombatEvent e)
    {
        if (e.Kind == CombatEventKind.SkillCast) { casts++; return; }
        damage += e.Amount;
        if (e.IsPeriodic) periodic += e.Amount; else direct += e.Amount;
        hits += e.HitCount;
        // Once any event bundles several hits, a per-event minimum or maximum no longer describes
        // a single hit.
        hasAggregateHits |= e.HitCount > 1;
        minimum = Math.Min(minimum, e.Amount);
        maximum = Math.Max(maximum, e.Amount);
        if (e.IsCritical is { } c) { eligible += e.HitCount; if (c) critical += e.HitCount; }
        if (e.IsBackAttack is { } b) { backEligible += e.HitCount; if (b) back += e.HitCount; }
        if (e.IsPerfectHit is { } p) { perfectEligible += e.HitCount; if (p) perfect += e.HitCount; }
    }

    /// <summary>
    /// Minimum and maximum are null when hits were bundled or there were none. Every count is
    /// capped at int.MaxValue.
    /// </summary>
    public TargetSkillSnapshot Build() => new(targetId, skillId, Name, ParticipantBuilder.Clamp(damage),
        ParticipantBuilder.Clamp(direct), ParticipantBuilder.Clamp(periodic), Count(casts), Count(hits), Count(critical), Count(eligible),
        Count(back), Count(backEligible), Count(perfect), Count(perfectEligible),
        hasAggregateHits || hits == 0 ? null : minimum,
        hasAggregateHits || hits == 0 ? null : maximum) { TargetName = TargetName };
    private static int Count(long value) => (int)Math.Min(int.MaxValue, value);
}

/// <summary>
/// Keeps only the latest maximumEvents events, casts included, beside the skill's totals.
/// </summary>
internal sealed class SkillBuilder
{
    private readonly uint id;
    private readonly int maximumEvents;
    private readonly Queue<CombatEvent> events = new();
    private decimal damage, healing, direct, periodic;
    private int casts, hits, critical, eligible;
    private long minimum = long.MaxValue, maximum;
    private bool hasAggregateHits;

    public SkillBuilder(uint id, string? name, int maximumEvents)
    {
        this.id = id;
        this.maximumEvents = maximumEvents;
        minimum = long.MaxValue;
        Name = name ?? $"Compétence #{id}";
    }

    public string Name { get; set; }

    public void Apply(CombatEvent e)
    {
        // When the queue is full, the oldest event is removed first so the count stays at
        // maximumEvents.
        if (events.Count == maximumEvents) events.Dequeue();
        events.Enqueue(e);
        if (e.Kind == CombatEventKind.SkillCast) { casts++; return; }
        hits += e.HitCount;
        hasAggregateHits |= e.HitCount > 1;
        // The per-hit amount uses integer division: 1000 over 3 hits gives 333.
        var single = e.Amount / e.HitCount;
        minimum = Math.Min(minimum, single);
        maximum = Math.Max(maximum, single);
        // Any non-cast event that is not Damage is counted as healing.
        if (e.Kind == CombatEventKind.Damage)
        {
            damage += e.Amount;
            if (e.IsPeriodic) periodic += e.Amount; else direct += e.Amount;
        }
        else healing += e.Amount;
        if (e.IsCritical is { } c)
        {
            eligible += e.HitCount;
            if (c) critical += e.HitCount;
        }
    }

    /// <summary>
    /// Minimum is reported as 0 and maximum as 0 when there are no hits; both are null once any
    /// event bundled several hits.
    /// </summary>
    public SkillSnapshot Build() => new(id, Name, ParticipantBuilder.Clamp(damage), ParticipantBuilder.Clamp(healing),
        ParticipantBuilder.Clamp(direct), ParticipantBuilder.Clamp(periodic), casts, hits, critical, eligible,
        hasAggregateHits ? null : hits == 0 ? 0 : minimum,
        hasAggregateHits ? null : maximum,
        events.ToArray());
}
