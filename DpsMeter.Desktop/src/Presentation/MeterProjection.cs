using System.Globalization;
using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.Presentation;

/// <summary>Pure logic used by the meter and its windows.</summary>
public static class MeterProjection
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Derives the customary default class palette from class definitions.</summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultColors = CreateDefaultColors();

    /// <summary>Selects the main boss, whose HP the overlay shows.</summary>
    public static TargetSnapshot? SelectMainBoss(CombatSnapshot snapshot)
    {
        var title = snapshot.Title?.Trim() ?? "";
        if (title.StartsWith("Défi :", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is stripped so the title can be compared with target names.
            title = title["Défi :".Length..].Trim();
        }

        // Only confirmed players' targets are considered, so enemies and unknowns cannot nominate
        // a boss.
        var targets = snapshot.Participants.Where(IsConfirmedPlayer).SelectMany(player => player.Targets).ToArray();
        var bossIds = targets.Where(target => target.IsBoss).Select(target => target.Id).ToHashSet();
        // Once any player flags an id as a boss, every player's entry for that id counts toward
        // it, including entries without the flag.
        var candidates = targets.Where(target => bossIds.Contains(target.Id))
            .GroupBy(target => target.Id)
            .Select(group =>
            {
                var named = group.Where(target => string.Equals(target.Name, title, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(target => target.Name, StringComparer.Ordinal).FirstOrDefault();
                // A missing MaxHp ranks as 0, so any entry with known health is preferred.
                var representative = group.OrderByDescending(target => target.MaxHp ?? 0).ThenByDescending(target => string.Equals(target.Name, title, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(target => target.Name, StringComparer.Ordinal).First();
                // IsBoss is forced true because the representative may be an entry that no player
                // flagged. Name takes the spelling that matches the title when one exists.
                return new { Target = representative with { IsBoss = true, Name = named?.Name ?? representative.Name },
                    MatchesTitle = named is not null, Damage = group.Sum(target => (decimal)target.Damage) };
            })
            .ToArray();
        var matching = candidates.Where(candidate => candidate.MatchesTitle).ToArray();
        // A title match wins only if exactly one boss matches. With none or several, the highest
        // summed damage wins, ties go to the lowest Id, and the result is null when there are no
        // candidates.
        if (matching.Length == 1)
        {
            return matching[0].Target;
        }

        return candidates.OrderByDescending(candidate => candidate.Damage).ThenBy(candidate => candidate.Target.Id).FirstOrDefault()?.Target;
    }

    /// <summary>Computes a player's damage as a share of the boss's max HP.</summary>
    public static BossHealthContribution? ContributionToBoss(ParticipantSnapshot player, TargetSnapshot? boss)
    {
        if (boss is not { IsBoss: true, MaxHp: > 0 })
        {
            return null;
        }

        var damage = player.Targets.FirstOrDefault(target => target.Id == boss.Id);
        // There is no contribution when the player has no entry for the boss or recorded negative
        // damage.
        return damage is null || damage.Damage < 0 ? null : new(boss.Id, boss.Name, damage.Damage, boss.MaxHp.Value);
    }

    /// <summary>Uses a requested metric only when the source publishes that exact value.</summary>
    public static MeterMetric ResolveMetric(CombatSnapshot snapshot, MeterMetric requested, IReadOnlyList<string> visibleMetrics, bool demo)
    {
        MeterMetric? firstAvailable = null;
        foreach (var name in visibleMetrics)
        {
            // Enum.TryParse also accepts numeric strings, so IsDefined is what rejects numbers
            // outside the enum.
            if (!Enum.TryParse(name, out MeterMetric metric) || !Enum.IsDefined(metric) || !IsAvailable(snapshot, metric, demo))
            {
                continue;
            }

            // The requested metric is honoured only if it is visible and available. Otherwise the
            // first available visible metric is used, in list order.
            if (metric == requested)
            {
                return metric;
            }

            firstAvailable ??= metric;
        }

        // Dps is returned even when it is not in the visible list.
        return firstAvailable ?? MeterMetric.Dps;
    }


    /// <summary>Indicates whether a metric has a source counter or explicit demo data.</summary>
    public static bool IsAvailable(CombatSnapshot snapshot, MeterMetric metric, bool demo) => demo || metric switch
    {
        MeterMetric.Interrupts => snapshot.Events.Any(e => e.Kind == CombatEventKind.Interrupt),
        MeterMetric.Absorbed => snapshot.Events.Any(e => e.Kind == CombatEventKind.Absorb),
        _ => true,
    };

    /// <summary>Builds complete class defaults, including the synonym used as a fallback.</summary>
    private static Dictionary<string, string> CreateDefaultColors()
    {
        var defaults = new Dictionary<string, string>(ClassColorPalette.CreateDefault(), StringComparer.OrdinalIgnoreCase);
        // "Inconnue" must exist in the palette, or type initialisation fails. ResolveColor relies
        // on the "Inconnu" key as its last fallback.
        defaults["Inconnu"] = defaults["Inconnue"];
        return defaults;
    }
    /// <summary>Accepts participants flagged as players, or unflagged ones of a known class; never one flagged as not a player.</summary>
    public static bool IsConfirmedPlayer(ParticipantSnapshot player) =>
        player.IsPlayer != false && (player.IsPlayer == true || DefaultColors.Keys.Any(name => !name.StartsWith("Inconn", StringComparison.OrdinalIgnoreCase) && string.Equals(name, player.ClassName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Calculates the aggregate player rate over encounter time.</summary>
    public static double GroupDps(CombatSnapshot snapshot, CombatSnapshot? bossReference = null)
    {
        // bossReference only picks the damage scope. Damage and duration still come from this
        // snapshot.
        var scope = EncounterDamageScope.Create(bossReference ?? snapshot);
        return CombatRate.PerSecond(snapshot.Participants.Where(IsConfirmedPlayer)
            .Sum(p => scope.ForPlayer(p).Damage), snapshot.DurationSeconds);
    }

    /// <summary>Ranks participants according to the selected filter and metric.</summary>
    public static IReadOnlyList<RankingRow> Rank(CombatSnapshot snapshot, MeterMetric metric, AppSettings settings,
        bool includeUnknown = false, CombatSnapshot? bossReference = null)
    {
        // The boss and damage scope apply only to the Dps metric. Other metrics use the raw
        // participant values.
        var boss = metric == MeterMetric.Dps ? SelectMainBoss(bossReference ?? snapshot) : null;
        var damageScope = metric == MeterMetric.Dps ? EncounterDamageScope.Create(bossReference ?? snapshot) : null;
        IEnumerable<ParticipantSnapshot> participants = snapshot.Participants.AsEnumerable();
        if (settings.DisplayFilter == "Soi")
        {
            // A local player flagged in the snapshot takes precedence over the settings id. If
            // neither matches, the list is empty.
            var self = snapshot.Participants.FirstOrDefault(p => p.IsLocalPlayer)?.Id ?? settings.LocalPlayerId;
            participants = participants.Where(p => p.Id == self);
        }
        else if (settings.DisplayFilter == "Groupe")
        {
            // Any other filter value shows every participant.
            participants = participants.Where(p => settings.SelectedPlayerIds.Contains(p.Id));
        }

        // Participants with IsPlayer false are always excluded. With includeUnknown, players with
        // a null IsPlayer are admitted unless their class is "Ennemi". Scoped damage is applied
        // before values are computed, so ranking uses it.
        var values = participants.Where(p => IsConfirmedPlayer(p) || includeUnknown && p.IsPlayer is null &&
            !string.Equals(p.ClassName, "Ennemi", StringComparison.OrdinalIgnoreCase))
            .Select(p => damageScope?.ForPlayer(p) ?? p).Select(p => (Participant: p, Value: Value(p, metric)))
            .OrderByDescending(x => x.Value).ThenBy(x => x.Participant.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        // Bar fractions are relative to the top value. For example, 500 and 250 give 1 and 0.5.
        // When the top value is 0 or less, every fraction is 0.
        var maximum = values.Length == 0 ? 0 : values[0].Value;
        // Ranks are 1-based and distinct even for equal values. A zero duration still gives a rate
        // window for Dps, Hps, Taken and Absorbed, but a negative duration never does.
        return values.Select((x, i) => new RankingRow(i + 1, x.Participant, x.Value, Rate(x.Participant, metric, snapshot.DurationSeconds),
            maximum > 0 ? x.Value / maximum : 0, ResolveColor(x.Participant, settings), metric)
        {
            HasRateWindow = snapshot.DurationSeconds > 0 || snapshot.DurationSeconds == 0 && metric is MeterMetric.Dps or MeterMetric.Hps or MeterMetric.Taken or MeterMetric.Absorbed,
            BossHealth = ContributionToBoss(x.Participant, boss),
            DamageScopeLabel = damageScope?.Label ?? ""
        }).ToArray();
    }

    /// <summary>Returns the displayed metric value for one participant.</summary>
    public static double Value(ParticipantSnapshot p, MeterMetric metric) => metric switch
    {
        MeterMetric.Hps => p.Healing,
        MeterMetric.Taken => p.DamageTaken,
        MeterMetric.Buffs => p.Effects.Where(e => !e.IsDebuff).Sum(e => e.Applications),
        MeterMetric.Debuffs => p.Effects.Where(e => e.IsDebuff).Sum(e => e.Applications),
        MeterMetric.Deaths => p.Deaths,
        MeterMetric.Interrupts => p.Interrupts,
        MeterMetric.Absorbed => p.Absorbed,
        MeterMetric.Activity => p.ActiveSeconds,
        _ => p.Damage
    };

    /// <summary>
    /// For Buffs and Debuffs, this is the mean uptime of the matching effects, or 0 when there are
    /// none. Activity is capped at 100, so 90 active seconds in a 60-second fight gives 100.
    /// </summary>
    private static double Rate(ParticipantSnapshot p, MeterMetric metric, double seconds) => metric switch
    {
        MeterMetric.Buffs or MeterMetric.Debuffs => p.Effects.Where(e => e.IsDebuff == (metric == MeterMetric.Debuffs)).Select(e => e.UptimePercent).DefaultIfEmpty().Average(),
        MeterMetric.Activity => seconds > 0 ? Math.Min(100, p.ActiveSeconds / seconds * 100) : 0,
        MeterMetric.Deaths or MeterMetric.Interrupts => 0,
        _ => CombatRate.PerSecond(Value(p, metric), seconds)
    };

    /// <summary>Returns an explicit player color before resolving a class default.</summary>
    public static string ResolveColor(ParticipantSnapshot p, AppSettings settings) =>
        settings.PlayerColors.TryGetValue(p.Name, out var color) ? color : settings.ClassColors.TryGetValue(p.ClassName, out color) ? color : DefaultColors.TryGetValue(p.ClassName, out color) ? color : DefaultColors["Inconnu"];

    /// <summary>Formats an amount with thousand and million abbreviations.</summary>
    public static string FormatAmount(double value) => value >= 1_000_000 ? (value / 1_000_000).ToString("0.##", French) + "M" :
        value >= 1_000 ? (value / 1_000).ToString("0.#", French) + "K" : value.ToString("0", French);

    /// <summary>Formats a rate per second.</summary>
    public static string FormatRate(double value) => !double.IsFinite(value) ? "—" : Math.Abs(value) >= 1_000_000 ? (value / 1_000_000).ToString("0.0", French) + "M/s" :
        Math.Abs(value) >= 1_000 ? (value / 1_000).ToString("0.0", French) + "K/s" : value.ToString("0.0", French) + "/s";

    /// <summary>Formats a percentage with French spacing.</summary>
    public static string FormatPercent(double value) => value.ToString("0.0", French) + " %";
    /// <summary>Formats a count-derived rate and makes missing denominators explicit.</summary>
    public static string FormatKnownRate(int count, int observed) => observed <= 0 ? "Indisponible" :
        FormatPercent(count / (double)observed * 100d);

    /// <summary>Formats a duration as minutes and seconds or hours.</summary>
    public static string FormatDuration(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // 125 s gives "02:05", while 3725 s gives "1:02:05".
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
    }
}
