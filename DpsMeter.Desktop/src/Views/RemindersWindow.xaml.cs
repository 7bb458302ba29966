using System.Windows;
using DpsMeter.Desktop.Services;
using DpsMeter.Desktop.ViewModels;

namespace DpsMeter.Desktop.Views;

/// <summary>
/// The event calendar with its reminder switches, sounds and world-boss choices. Every change is
/// saved by the companion service at once.
/// </summary>
public partial class RemindersWindow
{
   private readonly GameCompanionService companion;
   private readonly SoundCategoryChoice[] sounds;
   public RemindersWindow(GameCompanionService companion)
   {
      this.companion = companion;
      DataContext = companion;
      InitializeComponent();
      sounds = new (string Key, string Label)[] { ("WorldBoss", "Boss mondiaux"), ("Shugo", "Shugos"), ("Rift", "Failles"), ("Other", "Autres événements") }
         .Select(category => new SoundCategoryChoice(category.Key, category.Label, companion.GetSoundChoice(category.Key),
            choice => companion.SetSoundChoice(category.Key, choice))).ToArray();
      Sounds.ItemsSource = sounds;
      // Choices saved from the settings window show here too.
      companion.Changed += SynchronizeSounds;
      Closed += (_, _) => companion.Changed -= SynchronizeSounds;
   }
   private void SynchronizeSounds()
   {
      foreach (var sound in sounds) sound.Synchronize(companion.GetSoundChoice(sound.Key));
   }
   private void Dismiss(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { DataContext: ReminderRow row }) companion.Dismiss(row.Id); }
   private void Snooze(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { DataContext: ReminderRow row }) companion.Snooze(row.Id); }
   private void PreviewSound(object sender, RoutedEventArgs e) { if (sender is FrameworkElement { DataContext: SoundCategoryChoice sound }) companion.PreviewSound(sound.Choice, sound.Key); }
   private void SelectAllBosses(object sender, RoutedEventArgs e) => companion.SetAllWorldBosses(true);
   private void DeselectAllBosses(object sender, RoutedEventArgs e) => companion.SetAllWorldBosses(false);
}
