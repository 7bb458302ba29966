using System.IO;
using DpsMeter.Core.Reminders;

namespace DpsMeter.Desktop.Services;

public sealed partial class GameCompanionService
{
    /// <summary>
    /// Reads the embedded forecast calendar once. Until it is read, or when it cannot be, only the
    /// schedules received from the game are listed.
    /// </summary>
    private async Task LoadCalendarAsync()
    {
        try
        {
            await using var stream = typeof(GameCompanionService).Assembly.GetManifestResourceStream("TelraVik.Data.event-calendar-global.json")
                ?? throw new InvalidDataException("Le calendrier embarqué est absent.");
            calendar = await GameEventCalendar.LoadAsync(stream);
        }
        catch (InvalidDataException error)
        {
            app.Session.ReportStatus("Calendrier indisponible : " + error.Message);
            return;
        }
        if (!disposed) Refresh();
    }
}
