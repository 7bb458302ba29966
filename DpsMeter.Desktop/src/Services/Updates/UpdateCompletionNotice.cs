using System.IO;
using System.Text.Json;

namespace DpsMeter.Desktop.Services.Updates;

/// <summary>
/// Tells the user, on the first start after an install, what apply-update.ps1 reported. The status
/// file is removed once read, so the notice shows once.
/// </summary>
public static class UpdateCompletionNotice
{
    public static void ShowIfPending(string dataRoot, long build, string version, Action<string> notify)
    {
        var path = Path.Combine(dataRoot, "updates", "last-install-status.json");
        InstallStatus? status;
        try
        {
            if (!File.Exists(path))
                return;
            var text = File.ReadAllText(path);
            File.Delete(path);
            status = JsonSerializer.Deserialize<InstallStatus>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        // An unreadable status never stops the meter from starting.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }

        // A success for another build means the files in place are not the ones installed.
        notify(status is { Success: true } && status.Version == build
            ? $"Vae Meter a été mis à jour en version {version}."
            : $"La mise à jour n’a pas été installée. {status?.Message}".TrimEnd());
    }

    private sealed record InstallStatus(bool Success, long Version, string? Message);
}
