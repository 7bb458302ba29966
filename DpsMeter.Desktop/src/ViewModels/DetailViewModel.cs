/*
 * Projects one participant of the current combat session into a detail panel with two observable
 * lists, display rows and statistic rows, plus many derived labels. The public Select methods,
 * Back and the Tab setter each change the selection fields and then call Refresh, which also runs
 * whenever the session raises Changed. Refresh rebuilds the boss/adds damage scope and projects
 * the player. It fills exactly one list by a fixed branch priority, merges both lists in place by
 * key and raises change notifications for every derived property. The computed properties read the
 * fields that the last Refresh left behind.
 */
using System.Collections.ObjectModel;
using DpsMeter.Core.Models;
using DpsMeter.Core.State;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;

namespace DpsMeter.Desktop.ViewModels;

public sealed class DetailViewModel : ObservableObject
{
    /// <summary>
    /// The only data source: properties read session.Snapshot live, but Rows and Statistics change
    /// only when Refresh runs.
    /// </summary>
    private readonly CombatSession session;
    /// <summary>
    /// Stays 0 until SelectPlayer runs. If no participant has this id, Player is null, and Refresh
    /// empties both lists and clears receipts.
    /// </summary>
    private int playerId;
    /// <summary>
    /// selectedSkill and selectedEffect never hold values at once, because each setter clears the
    /// other. While either is set, Refresh fills Statistics and leaves Rows empty.
    /// </summary>
    private SkillSnapshot? selectedSkill;
    private EffectSnapshot? selectedEffect;
    /// <summary>
    /// Set only by SelectPlayer. It chooses healing or damage amounts for rows and decides whether
    /// the boss/adds projection applies.
    /// </summary>
    private MeterMetric metric;
    private EncounterDamageScope damageScope;
    /// <summary>
    /// The participant Refresh actually builds from: the boss or adds projection under the Dps
    /// metric, otherwise the full-encounter participant.
    /// </summary>
    private ParticipantSnapshot? displayedPlayer;
    /// <summary>
    /// false selects the boss portion and true the adds. Refresh forces it back to false whenever
    /// the scope is not boss-only.
    /// </summary>
    private bool showAdds;
    /// <summary>
    /// Compared against literal French strings. SelectPlayer, Back, Refresh and the Is...
    /// properties repeat these literals, so renaming a tab means changing every copy.
    /// </summary>
    private string tab = "Sorts";
    /// <summary>
    /// Starts as two empty breakdowns (zero total, no sources), so the received texts and tooltips
    /// format before any player is selected.
    /// </summary>
    private PlayerReceipts receipts = new(new ReceivedBreakdown(0, []), new ReceivedBreakdown(0, []));
    /// <summary>
    /// Both collections are updated in place by CollectionProjection.Synchronize rather than
    /// replaced, so bound views keep their items.
    /// </summary>
    public ObservableCollection<DetailRow> Rows { get; } = new();
    public ObservableCollection<StatisticRow> Statistics { get; } = new();

    /// <summary>
    /// The scope is built here so scope-dependent properties are valid before the first Refresh.
    /// Subscribing Refresh to Changed makes every snapshot change rebuild the panel.
    /// </summary>
    public DetailViewModel(CombatSession session)
    {
        this.session = session;
        damageScope = EncounterDamageScope.Create(session.Snapshot);
        session.Changed += Refresh;
    }

    /// <summary>
    /// Linear search on every access. It returns the full-encounter participant, never the
    /// boss/adds projection held in displayedPlayer.
    /// </summary>
    public ParticipantSnapshot? Player => session.Snapshot.Participants.FirstOrDefault(p => p.Id == playerId);
    public string PlayerName => Player?.Name ?? "Détail du joueur";
    public string ClassName => Player?.ClassName ?? "Inconnu";
    public string PlayerColor => Player is { } player ? MeterProjection.ResolveColor(player, session.Settings) : "#818DA6";
    /// <summary>
    /// Priority: selected skill name, then the display name of the selected effect, then the player
    /// name.
    /// </summary>
    public string Heading => selectedSkill?.Name ?? (selectedEffect is { } effect ? EffectName(effect) : PlayerName);

    /// <summary>
    /// Branches are tried in order: effect, skill, healing-received tab, damage-received tab,
    /// Buffs, Debuffs, then HPS or DPS. HPS reads the full Player. DPS reads displayedPlayer, so
    /// its figure follows the boss/adds toggle, and the "DPS boss"/"DPS adds" prefix appears only
    /// for a boss-only scope.
    /// </summary>
    public string Subtitle => selectedEffect is { } effect
        ? "Détail du " + (effect.IsDebuff ? "debuff" : "buff") + " · " + PlayerName
        : selectedSkill is not null ? "Analyse de compétence · " + PlayerName
        : IsHealingReceived ? ClassName + " · Donneurs de soins"
        : IsDamageReceived ? ClassName + " · Sources des dégâts reçus"
        : metric == MeterMetric.Buffs ? ClassName + " · Buffs reçus"
        : metric == MeterMetric.Debuffs ? ClassName + " · Debuffs appliqués"
        : ClassName + " · " + (metric == MeterMetric.Hps ? "HPS " + Throughput(Player?.Hps(session.Snapshot.DurationSeconds) ?? 0)
            : (damageScope.IsBossOnly ? (showAdds ? "DPS adds " : "DPS boss ") : "DPS ") + Throughput(displayedPlayer?.Dps(session.Snapshot.DurationSeconds) ?? 0));
    /// <summary>
    /// Gates the boss/adds toggle and relabels several statistics. It needs the Dps metric and a
    /// boss-only scope, and it is false on both received tabs.
    /// </summary>
    public bool HasDamageScope => metric == MeterMetric.Dps && damageScope.IsBossOnly && !IsHealingReceived && !IsDamageReceived;
    public bool ShowAdds => showAdds;
    public bool ShowBosses => !showAdds;
    /// <summary>
    /// Same tab and metric conditions as HasDamageScope, but keyed on the scope's legacy-fallback
    /// flag instead.
    /// </summary>
    public bool ShowDamageScopeNote => metric == MeterMetric.Dps && damageScope.IsLegacyFallback && !IsHealingReceived && !IsDamageReceived;
    public string DamageScopeLabel => metric == MeterMetric.Dps ? damageScope.Label : "";
    public string DamageScopeTooltip => "Boss : tous les boss confirmés de ce combat, y compris leurs phases. Adds : autres cibles observées. Les soins et les dégâts reçus gardent le combat entier.";
    /// <summary>
    /// These four texts and the two tooltips below read receipts as computed by the last Refresh.
    /// </summary>
    public string HealingReceivedText => ReceivedTotal(receipts.Healing.Total);
    public string DamageReceivedText => ReceivedTotal(receipts.Damage.Total);
    public string HealingSourcesText => SourcePreview(receipts.Healing, "Aucun soin observé");
    public string DamageSourcesText => SourcePreview(receipts.Damage, "Aucun dégât observé");
    public string HealingReceivedTooltip => ReceivedTooltip(receipts.Healing, "Soins reçus");
    public string DamageReceivedTooltip => ReceivedTooltip(receipts.Damage, "Dégâts reçus");

    public bool HasPlayer => Player is not null;

    /// <summary>
    /// Only a real change (Set returning true) clears the skill or effect selection and rebuilds.
    /// Assigning the current tab again does nothing.
    /// </summary>
    public string Tab
    {
        get => tab;
        set
        {
            if (Set(ref tab, value))
            {
                selectedSkill = null;
                selectedEffect = null;
                Refresh();
            }
        }
    }

    /// <summary>
    /// False on the statistics tab or whenever a skill or effect is selected. IsStatistics is its
    /// exact inverse, so one of the two views is always active.
    /// </summary>
    public bool IsRows => tab != "Statistiques" && (selectedSkill is null && selectedEffect is null);
    public bool IsSpellsTab => tab == "Sorts";
    public bool IsTargetsTab => tab == "Cibles";
    public bool IsStatsTab => tab == "Statistiques";
    public bool IsHealingReceived => tab == "Soins reçus";
    public bool IsDamageReceived => tab == "Dégâts reçus";
    public bool IsStatistics => !IsRows;
    public bool HasSelection => selectedSkill is not null || selectedEffect is not null;
    /// <summary>
    /// The pattern "is Buffs or Debuffs" binds before the &amp;&amp;, so this means a buff/debuff
    /// metric, the Sorts tab and the rows view together.
    /// </summary>
    public bool IsEffects => metric is MeterMetric.Buffs or MeterMetric.Debuffs && IsSpellsTab && IsRows;
    public string SpellsTabLabel => metric == MeterMetric.Buffs ? "Buffs" : metric == MeterMetric.Debuffs ? "Debuffs" : "Sorts";
    public string EffectGuide => (metric == MeterMetric.Buffs ? "Effets reçus" : "Effets appliqués") + " · durée / % du combat";
    public string EffectGuideTooltip => "Chaque ligne indique le temps où cet effet était actif pendant ce combat. Un clic ouvre ses applications et sa source connue. Seuls les effets observés sont listés ; un nom absent reste non identifié.";
    public bool IsDemo => session.IsDemo;
    /// <summary>
    /// Only meaningful in the rows view. In the statistics view it stays false even though Rows is
    /// empty.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && IsRows;

    /// <summary>
    /// Resets the toggle and the selection, then picks the opening tab from the metric: Taken opens
    /// "Dégâts reçus", Kills, Interrupts, Cleanses and Deaths open "Statistiques", and anything
    /// else opens "Sorts". Writing the tab field directly avoids the setter's own Refresh, so one
    /// rebuild runs; for example, SelectPlayer(7, MeterMetric.Deaths) rebuilds once on the
    /// statistics tab.
    /// </summary>
    public void SelectPlayer(int id, MeterMetric metric = MeterMetric.Dps)
    {
        playerId = id;
        this.metric = metric;
        showAdds = false;
        selectedSkill = null;
        selectedEffect = null;
        tab = metric == MeterMetric.Taken ? "Dégâts reçus" : metric is MeterMetric.Kills or MeterMetric.Interrupts or MeterMetric.Cleanses or MeterMetric.Deaths ? "Statistiques" : "Sorts";
        Refresh();
    }

    /// <summary>
    /// Refresh looks the skill up again by Id in the projected player. The instance passed here is
    /// therefore replaced by the current one, or dropped if the projection lacks it.
    /// </summary>
    public void SelectSkill(SkillSnapshot skill)
    {
        selectedEffect = null;
        selectedSkill = skill;
        Refresh();
    }

    /// <summary>
    /// Ignored unless HasDamageScope holds for the current state. It clears the selection because a
    /// skill chosen in one portion may not exist in the other.
    /// </summary>
    public void SelectDamageScope(bool adds)
    {
        if (!HasDamageScope)
        {
            return;
        }

        showAdds = adds;
        selectedSkill = null;
        selectedEffect = null;
        Refresh();
    }

    public void SelectEffect(EffectSnapshot effect)
    {
        selectedSkill = null;
        selectedEffect = effect;
        Refresh();
    }

    /// <summary>
    /// If a skill was open, the view returns to the current tab's list. Otherwise, with an effect
    /// open or nothing selected, it goes to "Sorts"; for example, Back on "Cibles" with no
    /// selection switches to "Sorts".
    /// </summary>
    public void Back()
    {
        if (selectedSkill is null)
        {
            tab = "Sorts";
        }

        selectedSkill = null;
        selectedEffect = null;
        Refresh();
    }

    public void Refresh()
    {
        var rows = new List<DetailRow>();
        var statistics = new List<StatisticRow>();
        // The scope is recomputed first because the snapshot may have changed since the last call.
        // showAdds is then cleared so an adds selection cannot outlive a boss-only scope.
        damageScope = EncounterDamageScope.Create(session.Snapshot);
        if (!damageScope.IsBossOnly)
        {
            showAdds = false;
        }

        // Only the Dps metric uses the boss/adds projection of the player. Other metrics keep
        // the full-encounter participant. Note that the HPS subtitle reads Player rather than this
        // value.
        displayedPlayer = Player is { } original
            ? (metric == MeterMetric.Dps ? damageScope.ForPlayer(original, showAdds) : original)
            : null;
        if (displayedPlayer is { } p)
        {
            // Receipts come from the whole snapshot by player id, so they ignore the boss/adds
            // projection.
            receipts = ReceivedProjection.ForPlayer(session.Snapshot, p.Id, session.PresentationWorldSnapshot.Entities);
            if (selectedSkill is { } oldSkill)
            {
                // A skill missing from the projection becomes null. Refresh then falls through to
                // the tab's list instead of showing a stale skill.
                selectedSkill = p.Skills.FirstOrDefault(s => s.Id == oldSkill.Id);
            }

            if (selectedEffect is { } previous)
            {
                // Matched on both Id and IsDebuff. Unlike skills, an unmatched effect keeps its
                // previous instance, so the effect detail stays open.
                selectedEffect = p.Effects.FirstOrDefault(e => e.Id == previous.Id && e.IsDebuff == previous.IsDebuff) ?? previous;
            }
            // Exactly one branch fills content, in this order: effect detail, skill detail,
            // statistics tab, received tabs, targets tab, buff/debuff list, skill list.
            if (selectedEffect is { } selectedProjectedEffect)
            {
                AddEffectStatistics(selectedProjectedEffect, statistics);
            }
            else if (selectedSkill is { } selectedProjectedSkill)
            {
                AddSkillStatistics(selectedProjectedSkill, statistics);
            }
            else if (tab == "Statistiques")
            {
                AddPlayerStatistics(p, statistics);
            }
            else if (IsHealingReceived || IsDamageReceived)
            {
                AddReceivedRows(IsHealingReceived ? receipts.Healing : receipts.Damage, rows);
            }
            else if (tab == "Cibles")
            {
                // The total and the sort use the same amount. For example, targets with 300 and
                // 100 give 75% and 25%, with bar fractions 0.75 and 0.25, and a zero total gives
                // 0.
                var total = p.Targets.Sum(t => metric == MeterMetric.Hps ? t.Healing : t.Damage);
                foreach (var target in p.Targets.OrderByDescending(t => metric == MeterMetric.Hps ? t.Healing : t.Damage))
                {
                    var amount = metric == MeterMetric.Hps ? target.Healing : target.Damage;
                    rows.Add(new DetailRow(target.Name, MeterProjection.FormatAmount(amount), Percent(amount, total), total > 0 ? amount / (double)total : 0, PlayerColor));
                }
            }
            else if (metric is MeterMetric.Buffs or MeterMetric.Debuffs)
            {
                // The Debuffs metric lists effects flagged IsDebuff and Buffs lists the rest,
                // longest uptime first.
                foreach (var effect in p.Effects.Where(e => e.IsDebuff == (metric == MeterMetric.Debuffs)).OrderByDescending(e => e.UptimeSeconds))
                {
                    // The bar is UptimePercent / 100, so 42.5% gives 0.425, and the percent text
                    // becomes "—" when the combat duration is 0. The icon is the SkillId of the
                    // first BuffApplied event with this effect id, the same debuff flag and a
                    // positive SkillId, else 0.
                    rows.Add(new DetailRow(EffectName(effect), MeterProjection.FormatDuration(effect.UptimeSeconds), session.Snapshot.DurationSeconds > 0 ? MeterProjection.FormatPercent(effect.UptimePercent) : "—", effect.UptimePercent / 100, PlayerColor)
                    {
                        Effect = effect,
                        IconSkillId = session.Snapshot.Events.FirstOrDefault(e => e.Kind == CombatEventKind.BuffApplied
                            && e.EffectId == effect.Id && e.IsDebuff == effect.IsDebuff && e.SkillId is > 0)?.SkillId ?? 0,
                        Context = effect.Applications + " applications · " + EffectSource(effect),
                        Tooltip = EffectName(effect) + " · " + effect.Applications + " applications\nSource : " + EffectSource(effect) + "\nDurée active : " + MeterProjection.FormatDuration(effect.UptimeSeconds) + "\nPrésence : " + (session.Snapshot.DurationSeconds > 0 ? MeterProjection.FormatPercent(effect.UptimePercent) : "—") + " du combat\nCliquer pour le détail"
                    });
                }
            }
            else
            {
                // Each skill's percent is relative to the player total, while its bar is relative
                // to the largest skill. For example, skills of 600 and 300 with a total of 1000
                // give 60% and 30% with bars 1.0 and 0.5.
                Func<SkillSnapshot, long> amountSelector = metric == MeterMetric.Hps ? s => s.Healing : s => s.Damage;
                var total = metric == MeterMetric.Hps ? p.Healing : p.Damage;
                // DefaultIfEmpty yields 0 for a player without skills, and Math.Max raises the
                // maximum to at least 1, so the bar division never divides by zero.
                var maximum = Math.Max(1, p.Skills.Select(amountSelector).DefaultIfEmpty(0L).Max());
                foreach (var skill in p.Skills.OrderByDescending(amountSelector))
                {
                    var amount = amountSelector(skill);
                    // Under a damage scope, the casts line counts only uses with an explicit
                    // target in the selection.
                    rows.Add(new DetailRow(skill.Name, MeterProjection.FormatAmount(amount), Percent(amount, total), maximum > 0 ? amount / (double)maximum : 0, PlayerColor, skill)
                    {
                        Tooltip = skill.Name + (HasDamageScope ? "\nUtilisations avec une cible explicite de cette sélection : " : "\nUtilisations observées : ") + DetailRow.FormatCasts(skill.Casts) + (skill.Casts > 0 ? "" : " (aucun lancement observé)") + "\nImpacts observés : " + skill.Hits.ToString(System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + "\nUne utilisation peut produire plusieurs impacts."
                    });
                }
            }
        }
        else
        {
            // Without a player, receipts reset to empty so the received texts show zero rather
            // than the previous player's values.
            receipts = new(new ReceivedBreakdown(0, []), new ReceivedBreakdown(0, []));
        }
        // Row identity prefers the source id, then the skill id, then the name, so matching rows
        // are kept across refreshes. Statistics are matched by name.
        CollectionProjection.Synchronize(Rows, rows, row => row.SourceId is { } sourceId ? "source:" + sourceId : row.Skill is { } skill ? "skill:" + skill.Id : "name:" + row.Name);
        CollectionProjection.Synchronize(Statistics, statistics, row => row.Name);
        // Derived properties raise nothing on their own. A new computed property must be added to
        // this list, or the UI will not update it after a Refresh.
        foreach (var property in new[] { nameof(PlayerName), nameof(ClassName), nameof(PlayerColor), nameof(Heading), nameof(Subtitle), nameof(IsRows), nameof(IsStatistics), nameof(HasSelection), nameof(IsDemo), nameof(IsEmpty), nameof(IsSpellsTab), nameof(IsTargetsTab), nameof(IsStatsTab),
                               nameof(IsHealingReceived), nameof(IsDamageReceived), nameof(HealingReceivedText), nameof(DamageReceivedText),
                               nameof(HealingSourcesText), nameof(DamageSourcesText),
                               nameof(HealingReceivedTooltip), nameof(DamageReceivedTooltip), nameof(HasPlayer), nameof(IsEffects), nameof(SpellsTabLabel), nameof(EffectGuide), nameof(EffectGuideTooltip),
                               nameof(HasDamageScope), nameof(ShowAdds), nameof(ShowBosses), nameof(ShowDamageScopeNote), nameof(DamageScopeLabel), nameof(DamageScopeTooltip) })
        {
            Notify(property);
        }
    }

    private static string EffectName(EffectSnapshot effect)
    {
        // A blank name, or one starting with "Effet #" or "Sort #" in any case, is shown as
        // unidentified. For example, "Sort #512" with Id 77 becomes "Effet non identifié (#77)".
        return string.IsNullOrWhiteSpace(effect.Name) || effect.Name.StartsWith("Effet #", StringComparison.OrdinalIgnoreCase) || effect.Name.StartsWith("Sort #", StringComparison.OrdinalIgnoreCase)
            ? "Effet non identifié (#" + effect.Id + ")"
            : effect.Name;
    }

    private string EffectSource(EffectSnapshot effect)
    {
        // A non-positive source id has no lookup. Otherwise a participant name wins over a world
        // entity name, and the last fallback shows the id.
        if (effect.SourceId <= 0)
        {
            return "Source non disponible";
        }

        return session.Snapshot.Participants.FirstOrDefault(p => p.Id == effect.SourceId)?.Name
            ?? (session.PresentationWorldSnapshot.Entities.TryGetValue(effect.SourceId, out var entity) ? entity.Name : null)
            ?? "Source non identifiée (#" + effect.SourceId + ")";
    }

    /// <summary>
    /// Fills the detail view of a selected buff or debuff. The presence row reads "Indisponible"
    /// when the combat duration is 0.
    /// </summary>
    private void AddEffectStatistics(EffectSnapshot effect, List<StatisticRow> statistics)
    {
        statistics.Add(new StatisticRow("Effet", effect.IsDebuff ? "Debuff appliqué" : "Buff reçu"));
        statistics.Add(new StatisticRow("Applications", effect.Applications.ToString(System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))));
        statistics.Add(new StatisticRow("Durée active", MeterProjection.FormatDuration(effect.UptimeSeconds)));
        statistics.Add(new StatisticRow("Présence dans le combat", session.Snapshot.DurationSeconds > 0 ? MeterProjection.FormatPercent(effect.UptimePercent) : "Indisponible"));
        statistics.Add(new StatisticRow("Durée du combat", MeterProjection.FormatDuration(session.Snapshot.DurationSeconds)));
        statistics.Add(new StatisticRow("Source", EffectSource(effect)));
    }
    /// <summary>
    /// A zero or negative total yields 0%. For example, 250 of 1000 formats as 25.
    /// </summary>
    private static string Percent(long value, long total) => MeterProjection.FormatPercent(total > 0 ? value / (double)total * 100 : 0);
    private static string Throughput(double value) => MeterProjection.FormatRate(value);
    /// <summary>
    /// The amount, then its per-second rate over the whole combat duration.
    /// </summary>
    private string ReceivedTotal(long total) => MeterProjection.FormatAmount(total) + " · " + Throughput(CombatRate.PerSecond(total, session.Snapshot.DurationSeconds));
    /// <summary>
    /// Shows the first two sources, then "+N" for the rest; five sources show two entries and " ·
    /// +3". A source with no attribution that is not flagged unknown is labelled "Provenance
    /// inconnue".
    /// </summary>
    private static string SourcePreview(ReceivedBreakdown breakdown, string empty)
        => breakdown.Sources.Count == 0 ? empty : string.Join(" · ", breakdown.Sources.Take(2).Select(source => (source.HasAttribution || source.IsSourceUnknown ? source.Name : "Provenance inconnue") + " " + MeterProjection.FormatAmount(source.Amount)))
        + (breakdown.Sources.Count > 2 ? " · +" + (breakdown.Sources.Count - 2) : "");
    /// <summary>
    /// One heading line with the fr-FR total and rate, one line per source, then notes for missing
    /// attribution or an unidentified source.
    /// </summary>
    private string ReceivedTooltip(ReceivedBreakdown breakdown, string heading) => $"{heading} : {breakdown.Total.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))} · {ReceivedTotal(breakdown.Total)}" + string.Concat(breakdown.Sources.Select(source => $"\n{source.Name} : {source.Amount.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"))} · {(source.Rate is { } rate ? MeterProjection.FormatRate(rate) : "—")}"))
        + (breakdown.HasMissingAttribution ? "\nLe total est connu ; la provenance de certains événements n’est pas disponible." : "")
        + (breakdown.HasUnknownSource ? "\nLa restauration est observée ; sa source n’est pas identifiée dans le paquet." : "");
    /// <summary>
    /// Precondition: Player is not null, which holds because Refresh calls this only when
    /// displayedPlayer is set. The participant serves only to choose the colour. A source that is
    /// not a participant borrows a copy of Player carrying the source's id, name and class.
    /// </summary>
    private void AddReceivedRows(ReceivedBreakdown breakdown, List<DetailRow> rows)
    {
        foreach (var source in breakdown.Sources)
        {
            var participant = session.Snapshot.Participants.FirstOrDefault(p => p.Id == source.Id)
                ?? Player! with { Id = source.Id, Name = source.Name, ClassName = source.ClassName };
            // Context shows the share percent, a flag for an unknown source or incomplete log, and
            // the hit count when attribution allows it. The tooltip adds "Soi" when the source is
            // the player.
            rows.Add(new DetailRow(source.Name, MeterProjection.FormatAmount(source.Amount), source.Rate is { } rate ? MeterProjection.FormatRate(rate) : "—", source.Share, MeterProjection.ResolveColor(participant, session.Settings))
            {
                SourceId = source.Id,
                SourceClass = source.ClassName,
                Context = MeterProjection.FormatPercent(source.Share * 100) + (source.IsSourceUnknown ? " · Source inconnue" : !source.HasAttribution ? " · Journal incomplet" : "") + (source.HasAttribution || source.IsSourceUnknown ? (source.Hits is { } hits ? " · " + hits + (IsHealingReceived ? " soins" : " coups") : " · Nombre non observé") : ""),
                Tooltip = source.Name + " · " + source.Amount.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + (source.IsSourceUnknown ? " · Source non identifiée dans le paquet" : source.HasAttribution ? " · " + source.ClassName : " · Total conservé sans provenance") + (source.Id == playerId ? " · Soi" : "")
            });
        }
    }

    /// <summary>
    /// Receives the projected participant. Under a damage scope, active and peak DPS are shown as
    /// unavailable, and active time is labelled as covering the whole combat.
    /// </summary>
    private void AddPlayerStatistics(ParticipantSnapshot p, List<StatisticRow> statistics)
    {
        var duration = session.Snapshot.DurationSeconds;
        void Add(string name, string value) => statistics.Add(new StatisticRow(name, value));
        Add("DPS moyen", Throughput(p.Dps(duration)));
        Add("DPS actif", HasDamageScope ? "Indisponible par cible" : Throughput(p.ActiveDps));
        Add("Pic DPS (3 s)", HasDamageScope ? "Indisponible par cible" : Throughput(p.PeakDps));
        Add("Dégâts infligés", MeterProjection.FormatAmount(p.Damage));
        Add("HPS", Throughput(p.Hps(duration)));
        Add("Coups critiques", MeterProjection.FormatKnownRate(p.CriticalHits, p.CriticalEligibleHits));
        Add("Attaques dans le dos", MeterProjection.FormatKnownRate(p.BackAttacks, p.BackAttackEligibleHits));
        Add("Coups parfaits", MeterProjection.FormatKnownRate(p.PerfectHits, p.PerfectEligibleHits));
        // Buff presence is the plain average of non-debuff uptimes, so effects at 80% and 40% show
        // 60%. It reads "Indisponible" when there are no buffs.
        Add(HasDamageScope ? "Temps actif (combat entier)" : "Temps actif", MeterProjection.FormatDuration(p.ActiveSeconds)); Add("Présence des buffs", p.Effects.Any(e => !e.IsDebuff) ? MeterProjection.FormatPercent(p.Effects.Where(e => !e.IsDebuff).Average(e => e.UptimePercent)) : "Indisponible");
        Add("Dégâts reçus", MeterProjection.FormatAmount(p.DamageTaken));
        Add("Soins reçus", MeterProjection.FormatAmount(p.HealingReceived));
        Add("Soins reçus / s", Throughput(CombatRate.PerSecond(p.HealingReceived, duration)));
        Add("Dégâts reçus / s", Throughput(CombatRate.PerSecond(p.DamageTaken, duration)));
        Add("Absorption", MeterProjection.IsAvailable(session.Snapshot, MeterMetric.Absorbed, session.IsDemo) ? MeterProjection.FormatAmount(p.Absorbed) : "Indisponible");
        // Protection is shown whenever it is non-zero, even when the snapshot does not mark
        // absorption as available.
        Add("Protection reçue", p.AbsorptionReceived > 0 || MeterProjection.IsAvailable(session.Snapshot, MeterMetric.Absorbed, session.IsDemo) ? MeterProjection.FormatAmount(p.AbsorptionReceived) : "Indisponible");
        Add("Morts", p.Deaths.ToString());
        Add("Interruptions", !MeterProjection.IsAvailable(session.Snapshot, MeterMetric.Interrupts, session.IsDemo) ? "Indisponible" : p.Interrupts.ToString());
        // Unlike the other counts, hit points are formatted with the current culture rather than
        // fr-FR.
        Add("Points de vie", p.CurrentHp is { } hp ? hp.ToString("N0") + (p.MaxHp is { } max ? " / " + max.ToString("N0") : "") : "Indisponible");
        foreach (var cooldown in p.Cooldowns)
        {
            Add("Recharge : " + cooldown.Name, cooldown.RemainingSeconds.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " s");
        }

        // Lists debuffs as well as buffs, highest uptime first, after the fixed rows and the
        // cooldowns.
        foreach (var effect in p.Effects.OrderByDescending(e => e.UptimePercent))
        {
            Add((effect.IsDebuff ? "Debuff : " : "Buff : ") + effect.Name, MeterProjection.FormatPercent(effect.UptimePercent) + " · " + MeterProjection.FormatDuration(effect.UptimeSeconds));
        }
    }

    /// <summary>
    /// Under a damage scope the healing rows are left out, and "Utilisations" becomes "Lancements
    /// ciblés".
    /// </summary>
    private void AddSkillStatistics(SkillSnapshot s, List<StatisticRow> statistics)
    {
        void Add(string name, string value) => statistics.Add(new StatisticRow(name, value));
        Add("Total dégâts", MeterProjection.FormatAmount(s.Damage));
        Add("DPS", Throughput(CombatRate.PerSecond(s.Damage, session.Snapshot.DurationSeconds)));
        Add(HasDamageScope ? "Lancements ciblés" : "Utilisations", DetailRow.FormatCasts(s.Casts));
        Add("Impacts", s.Hits.ToString(System.Globalization.CultureInfo.GetCultureInfo("fr-FR")));
        Add("Minimum", s.Minimum is { } minimum ? MeterProjection.FormatAmount(minimum) : "Indisponible");
        Add("Maximum", s.Maximum is { } maximum ? MeterProjection.FormatAmount(maximum) : "Indisponible");
        Add("Moyenne", MeterProjection.FormatAmount(s.Average));
        // The count reads "Indisponible" when no hit carried a critical indicator, matching the
        // rate row below.
        Add("Coups critiques", s.CriticalEligibleHits <= 0 ? "Indisponible" : s.CriticalHits.ToString());
        Add("Taux critique", MeterProjection.FormatKnownRate(s.CriticalHits, s.CriticalEligibleHits));
        Add("Dégâts directs", MeterProjection.FormatAmount(s.DirectDamage));
        Add("Dégâts périodiques", MeterProjection.FormatAmount(s.PeriodicDamage));
        if (!HasDamageScope)
        {
            Add("Total soins", MeterProjection.FormatAmount(s.Healing));
            Add("HPS", Throughput(CombatRate.PerSecond(s.Healing, session.Snapshot.DurationSeconds)));
        }
        Add("Indicateurs observés", s.CriticalEligibleHits + " coups avec indicateur critique");
    }
}
