using DpsMeter.Core.Engine;
using DpsMeter.Core.Models;
using Xunit;
using static DpsMeter.Core.Models.CombatEventKind;

namespace DpsMeter.Tests;

/// <summary>The engine's live aggregate: what each participant and target holds.</summary>
public sealed class CombatEngineTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 20, 0, 0, TimeSpan.Zero);

    internal static DateTimeOffset At(double seconds) => T0.AddSeconds(seconds);

    private static CombatEngine Engine(params CombatEvent[] events)
    {
        var engine = new CombatEngine(idleTimeout: null, maximumStoredEvents: 200_000, startOnHealing: false);
        foreach (var observation in events)
            engine.Ingest(observation, true);
        return engine;
    }

    [Fact]
    public void A_summon_folds_into_its_owner_even_when_mapped_late_and_a_killed_boss_reads_zero_health()
    {
        var engine = Engine(
            new(EntityDiscovered, At(0), 1, ActorName: "Aelys", ClassName: "Gladiateur", IsPlayer: true),
            new(EntityDiscovered, At(0), 99, ActorName: "Tiamat", IsPlayer: false, IsBoss: true, CurrentHp: 1000, MaxHp: 1000),
            new(Damage, At(1), 50, 99, 100, 7),
            new(SummonMapped, At(2), 50, OwnerId: 1),
            new(Damage, At(3), 1, 99, 200, 7),
            new(HealthUpdated, At(3), 99, CurrentHp: 700),
            new(Death, At(3), 1, 99));
        var snapshot = engine.Finish()!;

        Assert.DoesNotContain(snapshot.Participants, p => p.Id == 50);
        var aelys = Assert.Single(snapshot.Participants, p => p.IsPlayer == true);
        Assert.Equal(("Aelys", "Gladiateur", 300L, 2), (aelys.Name, aelys.ClassName, aelys.Damage, Assert.Single(aelys.Skills).Hits));
        var boss = Assert.Single(aelys.Targets);
        Assert.Equal((99, true, 0L, 1000L), (boss.Id, boss.IsBoss, boss.CurrentHp, boss.MaxHp));
        Assert.Equal(1, snapshot.Participants.Single(p => p.Id == 99).Deaths);
        Assert.Equal("Défi : Tiamat", snapshot.Title);
    }

    [Fact]
    public void Buffs_sit_on_who_received_them_debuffs_on_who_applied_them_and_cooldowns_count_down_to_now()
    {
        var engine = Engine(
            new(EntityDiscovered, At(0), 1, ActorName: "Aelys", IsPlayer: true),
            new(EntityDiscovered, At(0), 2, ActorName: "Liriel", IsPlayer: true),
            new(EntityDiscovered, At(0), 7, ActorName: "Gardien", IsPlayer: false),
            new(CooldownStarted, At(0), 1, SkillId: 11, SkillName: "Charge", CooldownRemaining: TimeSpan.FromSeconds(10)),
            new(Damage, At(1), 1, 7, 500, 3),
            new(BuffApplied, At(1), 2, 1, SkillName: "Bouclier", Duration: TimeSpan.FromSeconds(4), EffectId: 5, EffectInstanceId: 9),
            new(BuffApplied, At(1), 1, 7, SkillName: "Entaille", Duration: TimeSpan.FromSeconds(10), EffectId: 6, IsDebuff: true),
            new(Heal, At(2), 0, 1, 300, IsSourceUnknown: true),
            // The instance id alone closes the shield after 2 s of its 4.
            new(BuffRemoved, At(3), 0, 1, EffectInstanceId: 9),
            new(Damage, At(5), 1, 7, 500, 3));

        var live = engine.GetSnapshot(At(5));
        Assert.True(live.IsActive);
        Assert.Equal("Défi : Gardien", live.Title);
        var aelys = live.Participants.Single(p => p.Id == 1);
        Assert.Equal(
            [("Bouclier", false, 2d, 50d, 2), ("Entaille", true, 4d, 100d, 1)],
            aelys.Effects.Select(e => (e.Name, e.IsDebuff, Math.Round(e.UptimeSeconds, 3), Math.Round(e.UptimePercent, 3), e.SourceId)));
        Assert.Empty(live.Participants.Single(p => p.Id == 7).Effects);
        Assert.Equal(300, aelys.HealingReceived);
        Assert.DoesNotContain(live.Participants, p => p.Id <= 0);
        var cooldown = Assert.Single(aelys.Cooldowns);
        Assert.Equal(("Charge", 5d), (cooldown.Name, cooldown.RemainingSeconds));
        Assert.Empty(engine.GetSnapshot(At(10)).Participants.Single(p => p.Id == 1).Cooldowns);
    }

    [Fact]
    public void Totals_past_long_range_are_capped_and_flagged()
    {
        var snapshot = Engine(
            new(Damage, At(1), 1, 7, long.MaxValue, 3),
            new(Damage, At(2), 1, 7, long.MaxValue, 3)).Finish()!;

        Assert.Equal(long.MaxValue, snapshot.Participants.Single(p => p.Id == 1).Damage);
        Assert.Equal(long.MaxValue, snapshot.Participants.Single(p => p.Id == 7).DamageTaken);
        Assert.True(snapshot.HasDataLoss);
        Assert.Equal("Totaux hors limites ; valeurs plafonnées", snapshot.QualityNote);
    }

    [Fact]
    public void A_boss_back_at_full_health_marks_its_reset_when_it_first_got_there()
    {
        var tracker = new BossResetTracker();
        tracker.Track(99, At(1));
        tracker.ObserveHealth(99, At(2), 700, 1000);
        tracker.ObserveHealth(99, At(3), 1000, 1000);
        tracker.ObserveHealth(99, At(8), 1000, 1000);

        Assert.True(tracker.TryGetResetAt(new HashSet<int> { 99 }, out var resetAt));
        Assert.Equal(At(3), resetAt);
    }
}
