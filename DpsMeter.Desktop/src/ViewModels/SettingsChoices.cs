/*
 * Small bindable option types for settings lists. Records pair an enum value with a label.
 * SoundCategoryChoice and BossReminderChoice forward user changes to a callback only when the
 * value changes. ColorChoice and MetricChoice just store their value with change notification.
 */
using DpsMeter.Core.Models;
using WinColor = System.Windows.Media.Color;
using WinColorConverter = System.Windows.Media.ColorConverter;

namespace DpsMeter.Desktop.ViewModels;

public sealed record ReminderPositionChoice(ReminderPosition Value, string Label);

public sealed class SoundCategoryChoice(string key, string label, ReminderSoundChoice choice, Action<ReminderSoundChoice> changed) : ObservableObject
{
    private ReminderSoundChoice value = choice;

    public string Key => key;
    public string Label => label;

    public ReminderSoundChoice Choice
    {
        get => value;
        set
        {
            if (!Set(ref this.value, value)) return;
            // Hands the callback the new sound value, whereas BossReminderChoice passes the whole
            // entry.
            changed(value);
        }
    }

    /// <summary>
    /// Updates Choice and notifies bindings without calling the callback, so a value pushed in from
    /// outside is not echoed back as a user change.
    /// </summary>
    public void Synchronize(ReminderSoundChoice choice) => Set(ref value, choice, nameof(Choice));
}

public sealed class BossReminderChoice(string key, string name, bool selected, Action<BossReminderChoice> changed) : ObservableObject
{
    private bool isSelected = selected;

    public string Key => key;
    public string Name => name;

    public bool Selected
    {
        get => isSelected;
        set
        {
            if (!Set(ref isSelected, value)) return;
            changed(this);
        }
    }
}

public sealed class ColorChoice(string key, string color) : ObservableObject
{
    private string value = color;

    public string Key => key;
    public string Color { get => value; set => Set(ref this.value, value); }
}

public sealed class MetricChoice(string key, string label, bool selected) : ObservableObject
{
    private bool isSelected = selected;

    public string Key => key;
    public string Label => label;
    public bool Selected { get => isSelected; set => Set(ref isSelected, value); }
}
