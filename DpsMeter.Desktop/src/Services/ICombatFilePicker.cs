/*
 * Dialogs owned by a window return a path to import or export combats, or null.
 */
using System.Windows;

namespace DpsMeter.Desktop.Services;

public interface ICombatFilePicker
{
    string? ChooseImport(Window owner);
    string? ChooseExport(Window owner, string suggestedFileName);
}
