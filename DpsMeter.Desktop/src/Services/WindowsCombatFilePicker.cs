using Microsoft.Win32;

namespace DpsMeter.Desktop.Services;

/// <summary>Sélecteur de fichiers Windows pour l'historique de combat.</summary>
/// <remarks>La boîte de dialogue standard maintient View hors de toute
/// dépendance Core ou persistance.</remarks>
public sealed class WindowsCombatFilePicker : ICombatFilePicker
{
    /// <summary>Choisit un JSON d'historique à importer.</summary>
    public string? ChooseImport(System.Windows.Window? owner)
    {
        OpenFileDialog dialog = new()
        {
            Filter = "Combat JSON|*.json",
            Title = "Importer un combat"
        };
        // Only an explicit OK returns the path, and cancelling or closing gives null.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>Choisit l'emplacement du JSON d'historique.</summary>
    public string? ChooseExport(
        System.Windows.Window? owner, string suggestedFileName)
    {
        // DefaultExt adds .json when the typed name has no extension.
        SaveFileDialog dialog = new()
        {
            Filter = "Combat JSON|*.json",
            DefaultExt = ".json",
            FileName = suggestedFileName
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }
}
