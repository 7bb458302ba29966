/*
 * Expresses one player's damage on one boss as a share of that boss's largest observed maximum HP,
 * with a French label and tooltip built from the shared meter formatters.
 */
namespace DpsMeter.Desktop.Presentation;

public sealed record BossHealthContribution(int BossId, string BossName, long Damage, long MaxHp)
{
    /// <summary>
    /// The product is taken in decimal before dividing, so 1,500 damage on 1,000 max HP gives 150;
    /// a MaxHp of zero makes the decimal division throw.
    /// </summary>
    public double Percent => (double)((decimal)Damage * 100 / MaxHp);
    public string Text => MeterProjection.FormatPercent(Percent) + " PV";

    public string Tooltip
    {
        get
        {
            var text = $"Dégâts sur {BossName} : {MeterProjection.FormatAmount(Damage)}, soit {MeterProjection.FormatPercent(Percent)} de ses PV max observés.";
            text += "\nÉquivalent de dégâts rapporté aux PV maximum observés. La régénération, les phases et les dégâts au-delà des PV restants peuvent modifier la perte réelle.";
            return Percent <= 100 ? text : text + "\nPlus de 100 % : régénération ou cycle de PV possible.";
        }
    }
}
