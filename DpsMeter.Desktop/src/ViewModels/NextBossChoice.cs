/*
 * Bindable list entries for boss choices. Each entry maps its numeric region id to a French zone
 * label and its loot grade to a hex colour. A change to Selected reports the entry to its owner's
 * callback.
 */
using System.Windows.Input;
using DpsMeter.Core.Models;
using WinColor = System.Windows.Media.Color;
using WinColorConverter = System.Windows.Media.ColorConverter;

namespace DpsMeter.Desktop.ViewModels;

/// <summary>
/// Pairs a window key with its display label.
/// </summary>
public sealed record WindowChoice(string Key, string Label);

public sealed class NextBossChoice(string key, string name, BossLootGrade grade, int? regionId, bool selected, Action<NextBossChoice> changed) : ObservableObject
{
    private bool isSelected = selected;

    public string Key => key;
    public string Name => name;
    public BossLootGrade Grade => grade;
    /// <summary>
    /// A null or unlisted region id falls to "Zone inconnue".
    /// </summary>
    public string Region => regionId switch
    {
        1010 => "Élyséens",
        20 => "Abysses",
        1110 => "Asmodiens",
        _ => "Zone inconnue"
    };
    /// <summary>
    /// Any grade other than Green, Blue or Gold gets the grey fallback.
    /// </summary>
    public string Color => grade switch
    {
        BossLootGrade.Green => "#51D878",
        BossLootGrade.Blue => "#66ADFF",
        BossLootGrade.Gold => "#F3CC59",
        _ => "#A5B0BB"
    };

    public bool Selected
    {
        get => isSelected;
        set
        {
            // The callback fires only when Set reports that the value actually changed.
            if (!Set(ref isSelected, value)) return;
            changed(this);
        }
    }
}
