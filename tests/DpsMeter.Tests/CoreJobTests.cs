using DpsMeter.Core.Demo;
using DpsMeter.Core.Engine;
using DpsMeter.Core.Models;
using DpsMeter.Core.Storage;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>The Core jobs as CombatSession drives them: the demo, and a combat's history.</summary>
public sealed class CoreJobTests
{
    internal static CombatSnapshot RunDemo()
    {
        // CombatSession.LoadDemo: the session's engine, every scenario event, then Finish.
        var engine = new CombatEngine(idleTimeout: null, maximumStoredEvents: 200_000, startOnHealing: false);
        foreach (var observation in DemoScenario.CreateEvents())
            engine.Ingest(observation, true);
        engine.Finish();
        return engine.GetSnapshot();
    }

    [Fact]
    public void Demo_gives_the_scenario_totals_boss_healing_absorbs_interrupts_death_and_uptime()
    {
        var snapshot = RunDemo();
        var players = snapshot.Participants.Where(p => p.IsPlayer == true).ToDictionary(p => p.Name);

        Assert.False(snapshot.IsActive);
        Assert.Equal(32, snapshot.DurationSeconds, 3);
        Assert.Equal("Défi : Général Tiamat", snapshot.Title);
        Assert.Equal(
            new Dictionary<string, long> { ["Aelys"] = 2_140_000, ["Kairon"] = 1_870_000, ["Nyxë"] = 1_620_000, ["Thalion"] = 1_210_000, ["Liriel"] = 984_000, ["Sayo"] = 421_000 },
            players.ToDictionary(pair => pair.Key, pair => pair.Value.Damage));
        var boss = Assert.Single(players["Aelys"].Targets, t => t.IsBoss);
        Assert.Equal("Général Tiamat", boss.Name);
        Assert.Contains(snapshot.Participants, p => p.Name == "Général Tiamat" && p.IsPlayer == false && p.Damage > 0);

        // Sayo heals the group with eight pulses per player; the breath hits every player.
        Assert.Equal(8 * (6 * 5100 + 400 * 15), players["Sayo"].Healing);
        Assert.Equal(8 * 5100, players["Aelys"].HealingReceived);
        Assert.Equal(8 * 4100, players["Aelys"].DamageTaken);
        Assert.Equal((18_500, 12_400), (players["Aelys"].Absorbed, players["Aelys"].AbsorptionReceived));
        Assert.Equal(18_500, players["Kairon"].AbsorptionReceived);
        Assert.Equal((1, 1), (players["Aelys"].Interrupts, players["Kairon"].Interrupts));
        Assert.Equal(1, players["Sayo"].Deaths);
        Assert.Equal(16, players["Aelys"].CriticalHits);
        Assert.Equal(7, players["Aelys"].Skills.Count);

        // The blessing runs 0–26 s on Aelys (renewed at 10 s, removed at 26 s); Nyxë's poison 2–26 s.
        var blessing = Assert.Single(players["Aelys"].Effects);
        Assert.Equal((26, 2, 6), (Math.Round(blessing.UptimeSeconds, 3), blessing.Applications, blessing.SourceId));
        Assert.Equal(26 / 32d * 100, blessing.UptimePercent, 3);
        var poison = Assert.Single(players["Nyxë"].Effects, e => e.IsDebuff);
        Assert.Equal(24, poison.UptimeSeconds, 3);
    }

    [Fact]
    public async Task History_saves_lists_prunes_imports_and_refuses_an_invalid_file()
    {
        var root = Directory.CreateTempSubdirectory("vaemeter-");
        try
        {
            var repository = new JsonRepository(root.FullName);
            var demo = RunDemo();
            var older = demo with { Id = Guid.NewGuid(), StartedAt = demo.StartedAt.AddHours(-1) };
            await repository.SaveCombatAsync(older);
            await repository.SaveCombatAsync(demo);

            var listed = await repository.LoadCombatsAsync();
            Assert.Equal([demo.Id, older.Id], listed.Select(c => c.Id));
            Assert.Equal(demo.TotalDamage, listed[0].TotalDamage);

            Assert.Equal(1, await repository.PruneCombatsAsync(1));
            var kept = Assert.Single(Directory.GetFiles(Path.Combine(root.FullName, "combats")));
            var imported = await repository.ImportCombatAsync(kept);
            Assert.Equal(demo.Id, imported.Id);
            Assert.Equal(
                demo.Participants.Select(p => (p.Name, p.Damage, p.DamageTaken, p.Effects.Count)),
                imported.Participants.Select(p => (p.Name, p.Damage, p.DamageTaken, p.Effects.Count)));

            // An exported file is not checked on the way out, but is refused on the way in.
            var invalid = Path.Combine(root.FullName, "invalid.json");
            await repository.ExportCombatAsync(invalid, demo with { DurationSeconds = -1 });
            await Assert.ThrowsAsync<InvalidDataException>(() => repository.ImportCombatAsync(invalid));
            await Assert.ThrowsAsync<InvalidDataException>(() => repository.SaveCombatAsync(demo with { Id = Guid.Empty }));
        }
        finally
        {
            root.Delete(true);
        }
    }
}
