/*
 * Holds one detail-list row as display-ready text plus derived flags and layout heights. A row
 * with a source id or an effect gets a taller primary line, and a row with a skill snapshot adds
 * room for its cast and hit counts.
 */
using System.Globalization;
using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.ViewModels;

/// <summary>
/// One row of the detail list. Skill adds the cast and hit counts.
/// </summary>
public sealed record DetailRow(string Name, string Amount, string Share, double Ratio, string Color, SkillSnapshot? Skill = null)
{
    public bool IsSource => SourceId is not null;
    public bool HasContext => IsSource || Effect is not null;
    public bool HasSkillCounts => Skill is not null;
    public string CastsText => Skill is { } skill ? FormatCasts(skill.Casts) : "";
    public string HitsText => Skill?.Hits.ToString(CultureInfo.GetCultureInfo("fr-FR")) ?? "";
    public int? SourceId { get; init; }
    public string SourceClass { get; init; } = "Inconnu";
    public string Context { get; init; } = "";
    public string Tooltip { get; init; } = Name;
    public EffectSnapshot? Effect { get; init; }
    public uint IconSkillId { get; init; } = Skill?.Id ?? 0;
    public double PrimaryRowHeight => HasContext ? 38 : 24;
    /// <summary>
    /// Example: a source row with a skill is 38 + 14 = 52 high, and a plain row without a skill
    /// stays at 24.
    /// </summary>
    public double RowHeight => PrimaryRowHeight + (HasSkillCounts ? 14 : 0);
    /// <summary>
    /// A cast count of zero or less shows as "Inconnues" rather than a number.
    /// </summary>
    internal static string FormatCasts(int casts) => casts > 0 ? casts.ToString(CultureInfo.GetCultureInfo("fr-FR")) : "Inconnues";
}
