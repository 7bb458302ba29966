/*
 * Code-behind for a settings dialog that edits a SettingsViewModel built from the session's
 * current settings while the app coordinator shows a live preview. The constructor enters preview
 * mode and subscribes to model and companion events. The Closed handler unsubscribes, reverts
 * appearance unless Save set committed, and ends preview mode. Save validates the rows input,
 * applies settings asynchronously, then commits and closes; any failure is shown in Model.Message.
 */
using DpsMeter.Desktop.ViewModels;
using DpsMeter.Desktop.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DpsMeter.Desktop.Views;

public partial class SettingsWindow
{
   private readonly AppCoordinator app;
   private ColorPickerWindow? colorPicker;
   private bool committed;
   public SettingsViewModel Model { get; }
   public SettingsWindow(AppCoordinator app, string? player = null)
   {
      this.app = app;
      Model = new(app.Session.Settings, player);
      DataContext = Model;
      InitializeComponent();
      // Paired with EndSettingsPreview in the Closed handler.
      app.BeginSettingsPreview();
      Model.PreviewRequested += Preview;
      Model.ResetWindowPositionRequested += app.ResetWindowPosition;
      app.Companion.WorldBosses.CollectionChanged += WorldBossesChanged;
      app.Companion.Changed += SynchronizeReminderPreferences;
      RefreshWorldBosses();
      Closed += (_, _) =>
      {
         colorPicker?.Close();
         Model.PreviewRequested -= Preview;
         Model.ResetWindowPositionRequested -= app.ResetWindowPosition;
         app.Companion.WorldBosses.CollectionChanged -= WorldBossesChanged;
         app.Companion.Changed -= SynchronizeReminderPreferences;
         // Without a successful save, appearance is restored from the stored settings so the
         // previewed changes are undone.
         if (!committed) app.PreviewSettings(Model.RestoreAppearance(app.Session.Settings));
         app.EndSettingsPreview();
      };
   }
   private void Cancel(object sender, RoutedEventArgs e) => Close();
   private void RefreshAdapters(object sender, RoutedEventArgs e) => Model.RefreshAdapters();
   private void OpenReminders(object sender, RoutedEventArgs e) => app.OpenReminders();
   private void PreviewReminderPosition(object sender, RoutedEventArgs e) => app.Companion.PreviewNotification();
   private void PreviewCategorySound(object sender, RoutedEventArgs e)
   {
      if (sender is Button { DataContext: SoundCategoryChoice choice }) app.Companion.PreviewSound(choice.Choice, choice.Key);
   }
   private void SelectAllBosses(object sender, RoutedEventArgs e) => Model.SelectAllWorldBosses(true);
   private void DeselectAllBosses(object sender, RoutedEventArgs e) => Model.SelectAllWorldBosses(false);
   private void SelectAllNextBosses(object sender, RoutedEventArgs e) => Model.SelectAllNextBosses(true);
   private void DeselectAllNextBosses(object sender, RoutedEventArgs e) => Model.SelectAllNextBosses(false);
   private void PlaceSelectedWindow(object sender, RoutedEventArgs e) {
      // The NextBoss or AbyssFarm tracker is switched on before it is placed.
      if (Model.SelectedWindowKey == "NextBoss") Model.NextBossTrackerEnabled = true;
      if (Model.SelectedWindowKey == "AbyssFarm") Model.AbyssFarmTrackerEnabled = true;
      app.PlaceWindow(Model.SelectedWindowKey);
   }
   private void ResetSelectedWindowPosition(object sender, RoutedEventArgs e) => app.ResetWindowPosition(Model.SelectedWindowKey);
   private void WorldBossesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshWorldBosses();
   private void RefreshWorldBosses() => Model.SetWorldBosses(app.Companion.WorldBosses.Select(boss => (boss.Key, boss.Name)));
   private void SynchronizeReminderPreferences() => Model.SynchronizeReminderPreferences(app.Session.Settings);
   private void PickClassColor(object sender, RoutedEventArgs e)
   {
      if (sender is not Button { DataContext: ColorChoice choice }) return;
      // Keeps at most one color picker open by closing the previous one first.
      colorPicker?.Close();
      colorPicker = new ColorPickerWindow(choice.Key, choice.Color, color => Model.SetClassColor(choice, color));
      colorPicker.Owner = this;
      // Clearing the field stops later handlers from closing a window that is already gone.
      colorPicker.Closed += (_, _) => colorPicker = null;
      app.ShowUtility(colorPicker);
   }
   private void Preview()
   {
      try { app.PreviewSettings(Model.CreatePreview(app.Session.Settings)); Model.Message = "Aperçu immédiat · Enregistrer pour conserver."; }
      catch (System.ArgumentException exception) { Model.Message = exception.Message; }
   }
   private async void Save(object sender, RoutedEventArgs e)
   {
      // Pushes the rows text into its binding now, so validation checks the current text even
      // while the box still has focus.
      RowsInput.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
      // On invalid input the window stays open and nothing is saved.
      if (System.Windows.Controls.Validation.GetHasError(RowsInput)) { Model.Message = "Entrez un nombre de lignes entre 1 et 40."; return; }
      FocusManager.SetFocusedElement(this, this);
      try {
         colorPicker?.Close();
         await app.Session.ApplySettingsAsync(Model.CreatePreview(app.Session.Settings));
         app.ApplySettings();
         // committed is set only after both apply steps succeed, so a failed save still reverts
         // the appearance when the window closes.
         committed = true;
         Close();
      } catch (System.Exception exception) { Model.Message = exception.Message; }
   }
}
