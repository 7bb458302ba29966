using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.Presentation;

/// <summary>
/// The main boss's health as last observed; Ratio is 0..1.
/// </summary>
public sealed record BossCurrentHealth(string Name, double Ratio, string Text, string Tooltip);

public static class BossHealthProjection
{
    /// <summary>
    /// Null when no main boss is known or its current and maximum HP were not both observed.
    /// </summary>
    public static BossCurrentHealth? Current(CombatSnapshot snapshot)
    {
        if (MeterProjection.SelectMainBoss(snapshot) is not { CurrentHp: { } current, MaxHp: > 0 } boss)
            return null;
        var ratio = Math.Clamp(current / (double)boss.MaxHp.Value, 0, 1);
        var text = MeterProjection.FormatPercent(ratio * 100);
        return new BossCurrentHealth(boss.Name, ratio, text,
            $"{boss.Name} · PV actuels : {MeterProjection.FormatAmount(Math.Max(0, current))} / {MeterProjection.FormatAmount(boss.MaxHp.Value)} ({text})");
    }
}
