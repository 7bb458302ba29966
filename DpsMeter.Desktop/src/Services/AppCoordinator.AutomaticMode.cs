using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.Services;

public sealed partial class AppCoordinator
{
    /// <summary>
    /// With AutoHide and no pin, the meter collapses out of combat and opens again in combat or while
    /// a history combat is shown. Only a change of that state recomputes the mode, so a manual choice
    /// (which records the state) holds until the next change. Returns true when the mode changed.
    /// </summary>
    private bool UpdateAutomaticMode()
    {
        var previous = automaticMode;
        if (!Session.Settings.AutoHide || Session.Settings.ExpansionPinned)
        {
            // Forgetting the state lets the mode be recomputed as soon as AutoHide applies again.
            automaticMode = null;
            lastAutomaticState = null;
            return previous is not null;
        }
        var state = (CombatActive: Session.IsLiveCombatActive, Archive: Session.IsViewingHistory);
        if (lastAutomaticState == state)
            return false;
        lastAutomaticState = state;
        automaticMode = state.CombatActive || state.Archive ? expandedMode : DisplayMode.Mini;
        return automaticMode != previous;
    }
}
