/*
 * Turns one participant's snapshot into the display strings of a ranked meter row, choosing each
 * text by the selected metric. Name, TotalText, RateText and Tooltip are rebuilt on every read
 * from the positional values and the init-only extras. The tooltip reuses TotalText and RateText,
 * so it follows their metric rules.
 */
using DpsMeter.Core.Models;
using System.Globalization;
using System.Linq;

namespace DpsMeter.Desktop.Presentation;

public sealed record RankingRow(
    int Rank, ParticipantSnapshot Player, double Value, double Rate,
    double Ratio, string Color, MeterMetric Metric)
{
    public bool HasRateWindow { get; init; } = true;
    public string DamageScopeLabel { get; init; } = "";
    public BossHealthContribution? BossHealth { get; init; }
    public bool HasBossHealth => BossHealth is not null;
    public string BossHealthText => BossHealth?.Text ?? "";
    public string? FocusedBy { get; init; }
    public bool IsFocused => FocusedBy is not null;
    /// <summary>
    /// Players that MeterProjection does not confirm get "? " before the name, so rank 3 reads "3.
    /// ? Name".
    /// </summary>
    public string Name => $"{Rank}. {(MeterProjection.IsConfirmedPlayer(Player) ? "" : "? ")}{Player.Name}";
    /// <summary>
    /// Buff and debuff totals are counts, grouped with French separators whatever the user's
    /// culture.
    /// </summary>
    public string TotalText => Metric == MeterMetric.Activity ? MeterProjection.FormatDuration(Value)
        : Metric is MeterMetric.Buffs or MeterMetric.Debuffs ? Value.ToString("N0", CultureInfo.GetCultureInfo("fr-FR"))
        : MeterProjection.FormatAmount(Value);
    /// <summary>
    /// A dash appears when there is no rate window, or for buff and debuff metrics when the player
    /// has no effect of the matching kind; boss focus metrics also show a dash.
    /// </summary>
    public string RateText => (HasRateWindow == false ||
        (Metric is MeterMetric.Buffs or MeterMetric.Debuffs &&
         !Player.Effects.Any(e => e.IsDebuff == (Metric == MeterMetric.Debuffs)))) ? "—"
        : Metric is MeterMetric.Buffs or MeterMetric.Debuffs or MeterMetric.Activity ? MeterProjection.FormatPercent(Rate)
        : Metric is MeterMetric.BossFocus or MeterMetric.BossFocusReceived ? "—"
        : MeterProjection.FormatRate(Rate);

    /// <summary>
    /// Optional lines are added only when set, in this order: focus, boss health, then scope label.
    /// </summary>
    public string Tooltip => Metric is MeterMetric.Buffs or MeterMetric.Debuffs
        ? $"{Player.Name} · {(Metric == MeterMetric.Buffs ? "Buffs reçus" : "Debuffs appliqués")}\n{TotalText} applications observées\nPrésence moyenne : {RateText}\nMoyenne du temps actif de chaque effet sur la durée du combat. Les effets simultanés ne s'additionnent pas.\nCliquer pour voir chaque effet et sa source connue."
        : $"{Player.Name} · {Player.ClassName}\nDégâts : {MeterProjection.FormatAmount(Player.Damage)}\nSoins : {MeterProjection.FormatAmount(Player.Healing)}\nCritiques : {MeterProjection.FormatKnownRate(Player.CriticalHits, Player.CriticalEligibleHits)}\nTemps actif : {MeterProjection.FormatDuration(Player.ActiveSeconds)}" + (FocusedBy is null ? "" : "\nCiblé par " + FocusedBy + " · menace chiffrée indisponible") + (BossHealth is null ? "" : "\n" + BossHealth.Tooltip) + (DamageScopeLabel.Length > 0 ? "\n" + DamageScopeLabel : "") + "\nCliquer pour ouvrir le détail";
}
