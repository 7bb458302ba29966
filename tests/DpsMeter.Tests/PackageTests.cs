using System.Text.Json;
using DpsMeter.Desktop.Services;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>`--verify-package`: the report PackageVerification writes from the embedded resources.</summary>
public sealed class PackageTests
{
    [Fact]
    public async Task The_report_lists_the_catalogues_calendar_sounds_and_updater_of_the_package()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            await PackageVerification.WriteAsync(path);
            using var report = JsonDocument.Parse(File.ReadAllText(path));
            var root = report.RootElement;
            Assert.Equal(10, root.GetProperty("Audio").GetArrayLength());
            Assert.Equal("TelraVik.Audio.arena.wav", root.GetProperty("Audio")[0].GetString());
            Assert.True(root.GetProperty("Skills").GetInt32() > 0 && root.GetProperty("Events").GetInt32() > 0);
            Assert.Equal(2, root.GetProperty("Familiars").GetInt32());
            Assert.Equal(64, root.GetProperty("UpdaterSha256").GetString()!.Length);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
