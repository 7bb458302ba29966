using System.Windows;
using System.Windows.Controls;
using DpsMeter.Desktop.Services;
using DpsMeter.Desktop.ViewModels;

namespace DpsMeter.Desktop.Views;

/// <summary>
/// Saved combats: one selected is loaded in the meter, two are compared. Export writes the combat
/// the meter shows; import loads a file without adding it to the history.
/// </summary>
public partial class HistoryWindow
{
   private readonly AppCoordinator app;
   private readonly ICombatFilePicker files;
   public HistoryViewModel Model { get; }
   public HistoryWindow(AppCoordinator app, ICombatFilePicker? files)
   {
      this.app = app;
      this.files = files ?? new WindowsCombatFilePicker();
      Model = new(app.Session);
      DataContext = Model;
      InitializeComponent();
      Loaded += async (_, _) => await Model.RefreshAsync();
   }
   private void SelectCombats(object sender, SelectionChangedEventArgs e)
   {
      // Selection order decides which combat is A and which is B.
      var selected = Combats.SelectedItems.Cast<HistoryRow>().ToArray();
      if (selected.Length == 1)
      {
         app.Session.LoadSnapshot(selected[0].Snapshot);
         Model.Message = "Combat chargé dans le compteur. Réinitialiser revient au direct.";
      }
      else if (selected.Length == 2) Model.Compare(selected[0].Snapshot, selected[1].Snapshot);
   }
   private async void Import(object sender, RoutedEventArgs e)
   {
      if (files.ChooseImport(this) is not { } path) return;
      try
      {
         var combat = await app.Session.Repository.ImportCombatAsync(path);
         app.Session.LoadSnapshot(combat);
         Model.Message = "Combat importé : " + combat.Title;
      }
      catch (Exception exception) { Model.Message = "Import impossible : " + exception.Message; }
   }
   private async void Export(object sender, RoutedEventArgs e)
   {
      var combat = app.Session.ExportableSnapshot;
      if (files.ChooseExport(this, "combat-" + combat.StartedAt.ToLocalTime().ToString("yyyyMMdd-HHmm") + ".json") is not { } path) return;
      try
      {
         await app.Session.Repository.ExportCombatAsync(path, combat);
         Model.Message = "Combat exporté : " + path;
      }
      catch (Exception exception) { Model.Message = "Export impossible : " + exception.Message; }
   }
   private void Replay(object sender, RoutedEventArgs e) => app.ReplayCapture();
   private void RunDemo(object sender, RoutedEventArgs e) => app.Session.RunDemo();
   private async void Clear(object sender, RoutedEventArgs e)
   {
      if (MessageBox.Show(this, "Effacer tous les combats enregistrés ?", "Vae Meter · Historique", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
         await Model.ClearAsync();
   }
}
