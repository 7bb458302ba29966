/*
 * Builds a JSON report describing the content embedded in this assembly, and throws
 * InvalidDataException before writing anything if that content looks incomplete. It loads the
 * global protocol, familiar, world-boss travel and loot catalogs, spot-checks a few fixed entries,
 * then loads the embedded event calendar and collects the audio resource names. Once the counts
 * are non-zero, there are exactly ten audio files, and the audio, updater script and provenance
 * resources are all present and non-empty, it hashes the updater script. It then writes the
 * counts, the audio names and the hash to the output path.
 */
using System.IO;
using System.Media;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using DpsMeter.Capture;
using DpsMeter.Core.Models;
using DpsMeter.Core.Reminders;

namespace DpsMeter.Desktop.Services;

internal static class PackageVerification
{
    public static async Task WriteAsync(string outputPath)
    {
        var catalog = ProtocolCatalog.LoadDefaultGlobal();
        var familiar = FamiliarCatalog.LoadDefaultGlobal();
        var traveling = WorldBossTravelCatalog.LoadDefaultGlobal();
        var loot = WorldBossLootCatalog.LoadDefaultGlobal();
        // Each lookup is compared with a fixed expected value. A missing entry becomes null
        // through ?. and so also fails its comparison.
        if (traveling.Lookup(2400800)?.TeleportNumber != 15
            || traveling.Lookup(2400854)?.TeleportNumber != 54
            || familiar.LookupByNpcCode(2600021)?.Id != 1013
            || loot.Lookup(2400140)?.Grade != BossLootGrade.Green
            || loot.Lookup(2400358)?.Grade != BossLootGrade.Blue
            || loot.Lookup(2600084)?.RegionId != 20)
            throw new InvalidDataException("Les nouvelles données embarquées sont incomplètes.");

        var assembly = typeof(PackageVerification).Assembly;
        var resource = assembly.GetManifestResourceStream("TelraVik.Data.event-calendar-global.json")
            ?? throw new InvalidDataException("Le calendrier embarqué est absent.");
        await using (resource)
        {
            var calendar = await GameEventCalendar.LoadAsync(resource);
            // The ordinal sort keeps the audio list in the report in a stable order, independent
            // of the order GetManifestResourceNames returns.
            var audio = assembly.GetManifestResourceNames()
                .Where(name => name.StartsWith("TelraVik.Audio.", StringComparison.Ordinal))
                .Order(StringComparer.Ordinal).ToArray();
            // Ten is the number of distinct cue names that ReminderSoundService.PlayCue maps to
            // TelraVik.Audio.*.wav resources.
            if (catalog.Skills.Count == 0 || catalog.Entities.Count == 0
                || calendar.Definition.Events.Count == 0 || audio.Length != 10)
                throw new InvalidDataException("Le contenu embarqué est incomplet.");
            // Each stream is opened only to confirm the resource exists and has a non-zero length,
            // and it is disposed at the end of each iteration.
            foreach (var name in audio.Concat([
                "TelraVik.Updates.apply-update.ps1", "TelraVik.Data.catalog-provenance.json", "TelraVik.Data.artwork-provenance.json"]))
            {
                using var stream = assembly.GetManifestResourceStream(name)
                    ?? throw new InvalidDataException($"Ressource absente : {name}");
                if (stream.Length == 0) throw new InvalidDataException($"Ressource vide : {name}");
            }
            // The script is reopened because the loop above disposed its stream. That loop already
            // proved the resource exists and is non-empty, which the null-forgiving use below
            // relies on.
            var updaterScript = assembly.GetManifestResourceStream(
                "TelraVik.Updates.apply-update.ps1");
            string updaterHash;
            using (updaterScript)
            {
                // Convert.ToHexString gives uppercase hex, so the SHA-256 digest becomes 64
                // characters.
                updaterHash = Convert.ToHexString(SHA256.HashData(updaterScript!));
                // A relative output path resolves against the current directory, and
                // WriteAllTextAsync replaces any existing file.
                var reportPath = Path.GetFullPath(outputPath);
                await File.WriteAllTextAsync(reportPath, JsonSerializer.Serialize(
                    new
                    {
                        Build = Updates.UpdateBuild.Current,
                        Skills = catalog.Skills.Count,
                        Entities = catalog.Entities.Count,
                        Familiars = familiar.Definitions.Count,
                        MarcusCommonIncome = true,
                        MaidenAvilRareIncome = true,
                        Events = calendar.Definition.Events.Count,
                        Audio = audio,
                        UpdaterChecksum = true,
                        UpdaterSha256 = updaterHash,
                        SoftwareUpdates = false
                    }, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
