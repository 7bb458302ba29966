/*
 * Builds a fixed combat log for demonstration. Six players and two enemies are announced first.
 * Each player then gets 64 hits, buffs, boss breath pulses and group heals from arrays indexed by
 * player, followed by a few one-off absorbs, interrupts, a death and the combat end. Players use
 * ids equal to their index plus one, the boss uses 99 and the add uses 100. The list is sorted by
 * timestamp before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Demo;

public static class DemoScenario
{
    public static IReadOnlyList<CombatEvent> CreateEvents()
    {
        // The fight is placed 32 seconds in the past so the final combat-end event lands at the
        // current time.
        var start = DateTimeOffset.UtcNow.AddSeconds(-32);
        var events = new List<CombatEvent>();
        string[] names = ["Aelys", "Kairon", "Nyxë", "Thalion", "Liriel", "Sayo"];
        string[] classes = ["Gladiateur", "Templier", "Assassin", "Rôdeur", "Clerc", "Aède"];
        long[] totals = [2_140_000, 1_870_000, 1_620_000, 1_210_000, 984_000, 421_000];
        string[][] skills =
        [
            ["Frappe céleste", "Lame de lumière", "Châtiment", "Onde sacrée", "Auto-attaque", "Éclat divin", "Autres"],
            ["Frappe tourbillonnante", "Entaille féroce", "Charge", "Auto-attaque"],
            ["Embuscade", "Lame d'ombre", "Poison", "Auto-attaque"],
            ["Flèche perçante", "Tir rapide", "Pluie de flèches", "Auto-attaque"],
            ["Flamme astrale", "Onde de givre", "Météore", "Auto-attaque"],
            ["Jugement", "Lumière sacrée", "Étincelle", "Auto-attaque"]
        ];
        for (var p = 0; p < names.Length; p++) events.Add(new(CombatEventKind.EntityDiscovered, start, p + 1, 0, 0, 0, names[p], ClassName: classes[p], IsPlayer: true));
        events.Add(new(CombatEventKind.EntityDiscovered, start, 99, 0, 0, 0, "Général Tiamat", IsPlayer: false, IsBoss: true));
        events.Add(new(CombatEventKind.EntityDiscovered, start, 100, 0, 0, 0, "Garde draconique", IsPlayer: false));
        events.Add(new(CombatEventKind.CombatStarted, start, 0, 0, 0, 0, TargetName: "Général Tiamat"));
        for (var p = 0; p < names.Length; p++)
        {
            var remaining = totals[p];
            // Hits are 0.49 s apart with a 0.08 s stagger per player, so hit 63 lands at most
            // about 31.3 s in, before the 32 s combat end.
            for (var hit = 0; hit < 64; hit++)
            {
                var t = start.AddSeconds(hit * 0.49 + 0.08 * p);
                var skillIndex = p == 0 ? AelysSkill(hit) : hit % skills[p].Length;
                // Skill ids encode the player, so player index 1 with skill index 2 gives 202.
                var skillId = (uint)((p + 1) * 100 + skillIndex);
                // Every third hit of the skill at index 2 is a damage-over-time tick and gets no
                // SkillCast event of its own.
                var isDot = skillIndex == 2 && hit % 3 == 0;
                // Each hit gets an equal share and hit 63 takes whatever remains, so the hits sum
                // exactly to the total. For 421,000, 63 hits of 6,578 leave 6,586 for the last
                // one.
                var hitDamage = hit == 63 ? remaining : totals[p] / 64;
                remaining -= hitDamage;
                if (!isDot) events.Add(new(CombatEventKind.SkillCast, t, p + 1, 99, 0, skillId, SkillName: skills[p][skillIndex]));
                // Every ninth hit goes to the add (id 100) instead of the boss. Perfect-hit data
                // is set only for the third player and is null for the rest.
                events.Add(new(CombatEventKind.Damage, t.AddMilliseconds(20), p + 1, hit % 9 == 0 ? 100 : 99, hitDamage, skillId, SkillName: skills[p][skillIndex],
                    IsCritical: hit % 4 == 0, IsPerfectHit: p == 2 ? hit % 3 == 0 : null, IsBackAttack: hit % 7 == 0, IsPeriodic: isDot, EventId: $"demo-{p}-{hit}"));
            }
            // Entity 6 applies the same effect id to each player twice, and a single removal at 26
            // s ends it.
            events.Add(new(CombatEventKind.BuffApplied, start.AddSeconds(p * 0.3), 6, p + 1, 0, 0, SkillName: "Bénédiction de lumière", Duration: TimeSpan.FromSeconds(12), EffectId: 501));
            events.Add(new(CombatEventKind.BuffApplied, start.AddSeconds(10 + p * 0.2), 6, p + 1, 0, 0, SkillName: "Bénédiction de lumière", Duration: TimeSpan.FromSeconds(18), EffectId: 501));
            events.Add(new(CombatEventKind.BuffRemoved, start.AddSeconds(26), 6, p + 1, 0, 0, EffectId: 501));
            for (var pulse = 0; pulse < 8; pulse++)
            {
                // There are eight boss breath pulses every 3 s starting at 1 s, each followed half
                // a second later by a heal from entity 6. The amounts grow with the player index.
                events.Add(new(CombatEventKind.Damage, start.AddSeconds(1 + pulse * 3), 99, p + 1, 4100 + p * 360, 900, SkillName: "Souffle draconique"));
                events.Add(new(CombatEventKind.Heal, start.AddSeconds(1.5 + pulse * 3), 6, p + 1, 5100 + p * 400, 601, SkillName: "Soin de groupe", IsCritical: pulse % 3 == 0, IsPeriodic: pulse % 2 == 0));
            }
        }
        events.Add(new(CombatEventKind.BuffApplied, start.AddSeconds(2), 3, 99, 0, 0, SkillName: "Poison des ombres", Duration: TimeSpan.FromSeconds(24), EffectId: 502, IsDebuff: true));
        events.Add(new(CombatEventKind.Absorb, start.AddSeconds(5), 1, 2, 18_500, 108, SkillName: "Rempart céleste"));
        events.Add(new(CombatEventKind.Absorb, start.AddSeconds(11), 6, 1, 12_400, 602, SkillName: "Bouclier de lumière"));
        events.Add(new(CombatEventKind.Interrupt, start.AddSeconds(7), 2, 99, 0, 207));
        events.Add(new(CombatEventKind.Interrupt, start.AddSeconds(17), 1, 99, 0, 107));
        events.Add(new(CombatEventKind.Death, start.AddSeconds(27), 99, 6, 0, 0));
        events.Add(new(CombatEventKind.CombatEnded, start.AddSeconds(32), 0, 0, 0, 0));
        // OrderBy is stable, so events with the same timestamp keep their insertion order, which
        // puts the discoveries before CombatStarted.
        return events.OrderBy(e => e.Timestamp).ToArray();
    }

    /// <summary>
    /// Splits Aelys's hits into skill bands: hits 0–21 use skill 0, 22–37 use skill 1, 38–46 use
    /// skill 2, and so on. Only hit 63 uses index 6.
    /// </summary>
    private static int AelysSkill(int hit) => hit switch
    {
        < 22 => 0,
        < 38 => 1,
        < 47 => 2,
        < 54 => 3,
        < 60 => 4,
        < 63 => 5,
        _ => 6
    };
}
